/*
 * Idle bookkeeping per entity: an initialization flag, a timestamp for ending idle, and the node
 * entity where idling happens.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct IdleTimeComponent : IComponentData, IQueryTypeParameter
    {
        public bool IsInitialized;
        public float DisableIdleTimestamp;
        public Entity IdleNode;
    }
}
