/*
 * Base for drawing an entity's path as a series of points. Initialize first clears the drawer and
 * sizes it with the point count. It then sets each point as a float3 and finally shows the drawer.
 * Subclasses supply the storage and display steps.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public abstract class EntityPathDrawerBase : MonoBehaviour
    {
        public abstract void SwitchActiveState(bool isActive);

        public abstract void SetColor(Color color);

        public void Initialize(List<Vector3> points)
        {
            Clear();
            // Sizing happens before any SetPosition call, so every index 0..Count-1 is valid. An
            // empty list leaves zero points but still shows the drawer.
            InitializeInternal(points.Count);

            for (int i = 0; i < points.Count; i++)
            {
                var point = (float3)points[i];
                SetPosition(i, point);
            }

            SwitchActiveState(true);
        }

        protected abstract void InitializeInternal(int count);

        protected abstract void SetPosition(int index, float3 position);

        protected abstract void Clear();
    }
}
