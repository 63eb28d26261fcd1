/*
 * Draws a flat circle marker with a LineRenderer that follows an entity. The circle's points are
 * built in local space by the SetupCircle editor button. UpdatePosInternal then moves the object
 * to the entity's pose, raised by yOffset. SetColor can override the line color, and ResetColor
 * restores the serialized one.
 */
using Rentanix.Attributes;
using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    [RequireComponent(typeof(LineRenderer))]
    public class CircleLineRenderer : BoundingRendererBase
    {
        [OnValueChanged(nameof(ColorChanged))]
        [SerializeField] private Color color = Color.green;
        [SerializeField] private float lineWidth = 0.2f;
        [SerializeField] private float yOffset = 0.2f;
        [SerializeField] private int vertexCount = 40;
        [SerializeField] private float radius = 1;

        [SerializeField] private LineRenderer lineRenderer;

        private void Start()
        {
            ColorChanged();
        }

        /// <summary>
        /// Hiding deactivates the whole GameObject, which also stops its LineRenderer from drawing.
        /// </summary>
        public override void SwitchActiveState(bool isActive)
        {
            gameObject.SetActive(isActive);
        }

        public override void SetColor(Color color)
        {
            lineRenderer.startColor = color;
            lineRenderer.endColor = color;
        }

        public override void ResetColor()
        {
            SetColor(color);
        }

        protected override void UpdatePosInternal(Vector3 pos, Quaternion rot)
        {
            // yOffset lifts the circle above the entity's position, and the entity's rotation
            // turns the local circle with it.
            transform.SetPositionAndRotation(pos + new Vector3(0, yOffset), rot);
        }

        /// <summary>
        /// Builds the circle in the local XZ plane. With vertexCount 40 the step is 2π/40, or 9°,
        /// and with radius 1 the points run from (1,0,0) through (0,0,1) back toward the start.
        /// </summary>
        [Button]
        private void SetupCircle()
        {
            lineRenderer.widthMultiplier = lineWidth;
            // Loop closes the line from the last point to the first, so no duplicate end point is
            // needed.
            lineRenderer.loop = true;
            // Local-space points let the circle move with the transform that UpdatePosInternal
            // sets.
            lineRenderer.useWorldSpace = false;
            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;

            float angle = 2 * Mathf.PI / vertexCount;
            float currAngle = 0.0f;
            lineRenderer.positionCount = vertexCount;

            for (int i = 0; i < lineRenderer.positionCount; i++)
            {
                Vector3 newPos = new Vector3(radius * Mathf.Cos(currAngle), 0.0f, radius * Mathf.Sin(currAngle));
                lineRenderer.SetPosition(i, newPos);

                currAngle += angle;
            }
        }

        private void Reset()
        {
            lineRenderer = GetComponent<LineRenderer>();
            EditorSaver.SetObjectDirty(this);
        }

        private void ColorChanged()
        {
            SetColor(color);
        }
    }
}
