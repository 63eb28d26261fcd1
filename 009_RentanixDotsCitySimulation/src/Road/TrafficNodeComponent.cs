/*
 * Enableable traffic node data holding a crossroad index and a light entity. It can be toggled
 * without a structural change.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct TrafficNodeComponent : IComponentData, IQueryTypeParameter, IEnableableComponent
    {
        public int CrossRoadIndex;
        public Entity LightEntity;
    }
}
