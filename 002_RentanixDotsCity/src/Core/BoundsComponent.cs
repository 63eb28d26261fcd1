/*
 * An ECS component that stores a box as a center and half extents. It converts to UnityEngine
 * Bounds and to full size, and gives the front and back points along a direction.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    using Unity.Mathematics;

    public struct BoundsComponent : IComponentData
    {
        public Vector3 Extents;
        public Vector3 Center;

        public Bounds Bounds
        {
            get
            {
                var bounds = new Bounds();
                bounds.center = Center;
                bounds.extents = Extents;
                return bounds;
            }
        }

        public Vector3 Size
        {
            get
            {
                return Extents * 2;
            }
            set
            {
                // Size (4,2,6) stores Extents (2,1,3), and reading Size doubles them back.
                Extents = value / 2f;
            }
        }

        public float3 ForwardPoint(float3 position, float3 forward)
        {
            // Position 0, forward (0,0,1) and Extents.z 3 give (0,0,3), and BackwardPoint gives
            // (0,0,-3).
            return position + forward * Extents.z;
        }

        public float3 BackwardPoint(float3 position, float3 forward)
        {
            return position - forward * Extents.z;
        }
    }
}
