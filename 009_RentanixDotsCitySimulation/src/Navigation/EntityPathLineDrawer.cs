/*
 * Draws a path with a LineRenderer. Each point is raised by yOffset, 1 by default. Every new path
 * resets the line to the serialized color.
 */
using Rentanix.Attributes;
using Rentanix.Extensions;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    [RequireComponent(typeof(LineRenderer))]
    public class EntityPathLineDrawer : EntityPathDrawerBase
    {
        [OnValueChanged(nameof(ColorChanged))]
        [SerializeField] private Color color = Color.green;

        [SerializeField] private float yOffset = 1;

        [SerializeField] private LineRenderer lineRenderer;

        private void Awake()
        {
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

        protected override void InitializeInternal(int count)
        {
            // positionCount must be set before SetPosition writes these indices. Re-applying the
            // color here replaces any color set earlier with SetColor.
            lineRenderer.positionCount = count;
            ColorChanged();
        }

        protected override void SetPosition(int index, float3 position)
        {
            // A point at (2,0,5) is drawn at (2,1,5) with the default yOffset of 1.
            lineRenderer.SetPosition(index, position + new float3(0, yOffset, 0));
        }

        protected override void Clear()
        {
        }

        private void ColorChanged()
        {
            SetColor(color);
        }

        private void Reset()
        {
            lineRenderer = GetComponent<LineRenderer>();
            EditorSaver.SetObjectDirty(this);
        }
    }
}
