/*
 * Component that stores one Entity reference, OwnerEntity, on each entity that carries it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficWagonComponent : IComponentData
    {
        public Entity OwnerEntity;
    }
}
