/*
 * Outlines an entity's footprint with a looped four-point LineRenderer. InitInternal builds the
 * rectangle in local space from the entity's BoundsComponent, so UpdatePosInternal only has to
 * move the transform, raised by yOffset, and the outline follows. The serialized color is the
 * resting color that ResetColor restores after SetColor has overridden it.
 */
using Rentanix.DotsCity.Core;
using Rentanix.Attributes;
using Unity.Entities;
using UnityEngine;
using Rentanix.Extensions;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    [RequireComponent(typeof(LineRenderer))]
    public class BoundingBoxRenderer : BoundingRendererBase
    {
        [SerializeField] private LineRenderer lineRenderer;
        [OnValueChanged("ColorChanged")]
        [SerializeField] private Color color = Color.green;
        [SerializeField] private float lineWidth = 0.2f;
        [SerializeField] private float boundsOffset = 0.2f;
        [SerializeField] private float yOffset = 0.2f;

        private void Start()
        {
            // Loop closes the four corners into a rectangle, and local space lets the transform
            // carry and rotate it.
            lineRenderer.positionCount = 4;
            lineRenderer.loop = true;
            lineRenderer.useWorldSpace = false;

            lineRenderer.startWidth = lineWidth;
            lineRenderer.endWidth = lineWidth;

            ColorChanged();
        }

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
            transform.SetPositionAndRotation(pos + new Vector3(0, yOffset), rot);
        }

        protected override void InitInternal(Entity entity)
        {
            base.InitInternal(entity);

            // GetComponentData throws if the entity has no BoundsComponent.
            Bounds bounds = EntityManager.GetComponentData<BoundsComponent>(Entity).Bounds;

            // Corners sit at the bounds' lowest Y, padded outward on X and Z: with X from -1 to 1,
            // Z from -2 to 2 and offset 0.2 they are (-1.2, 2.2), (1.2, 2.2), (1.2, -2.2), (-1.2,
            // -2.2) in X and Z.
            lineRenderer.SetPosition(0, new Vector3(bounds.min.x - boundsOffset, bounds.min.y, bounds.max.z + boundsOffset));
            lineRenderer.SetPosition(1, new Vector3(bounds.max.x + boundsOffset, bounds.min.y, bounds.max.z + boundsOffset));
            lineRenderer.SetPosition(2, new Vector3(bounds.max.x + boundsOffset, bounds.min.y, bounds.min.z - boundsOffset));
            lineRenderer.SetPosition(3, new Vector3(bounds.min.x - boundsOffset, bounds.min.y, bounds.min.z - boundsOffset));
        }

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor; it caches the
        /// LineRenderer that RequireComponent guarantees.
        /// </summary>
        private void Reset()
        {
            lineRenderer = GetComponent<LineRenderer>();
            EditorSaver.SetObjectDirty(this);
        }

        private void ColorChanged()
        {
            ResetColor();
        }
    }
}
