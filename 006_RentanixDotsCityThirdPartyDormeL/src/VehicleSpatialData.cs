/*
 * Component holding one float3 position value for each entity that carries it.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct VehicleSpatialData : IComponentData
    {
        public float3 Position;
    }
}
