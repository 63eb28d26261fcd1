/*
 * Per-node idle time range, given as a minimum and a maximum float.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NodeIdleComponent : IComponentData, IQueryTypeParameter
    {
        public float MinIdleTime;
        public float MaxIdleTime;
    }
}
