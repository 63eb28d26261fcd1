/*
 * ECS component that links a pedestrian node to a traffic light and to a crosswalk index.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NodeLightSettingsComponent : IComponentData
    {
        public Entity LightEntity;
        public bool HasCrosswalk;
        public int CrosswalkIndex;

        public bool IsCrosswalk(NodeLightSettingsComponent dst)
        {
            // Both nodes must share the same light and the same valid index, so -1 never matches.
            return HasCrosswalk && dst.HasCrosswalk && LightEntity == dst.LightEntity && CrosswalkIndex != -1 && CrosswalkIndex == dst.CrosswalkIndex;
        }
    }
}
