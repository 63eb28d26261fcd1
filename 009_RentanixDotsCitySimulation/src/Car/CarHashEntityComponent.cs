using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// A car as CarHashMapSystem hashes it by the ground cell it stands in: its place, rotation,
    /// box and velocity, and the faction whose damage it deals.
    /// </summary>
    public struct CarHashEntityComponent
    {
        public Entity Entity;
        public float3 Position;
        public quaternion Rotation;
        public Vector3 BoundsSize;
        public Vector3 BoundsExtents;
        public float3 Velocity;
        public int FactionType;
    }
}
