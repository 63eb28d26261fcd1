/*
 * Position and rotation snapshot, with flags for whether it is synced and whether to interpolate.
 */
using Unity.Entities;
using Unity.Mathematics;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct MonoAdapterComponent : IComponentData, IQueryTypeParameter
    {
        public float3 Position;
        public quaternion Rotation;
        public bool Synced;
        public bool Interpolate;
    }
}
