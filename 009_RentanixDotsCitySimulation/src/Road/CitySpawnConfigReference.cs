/*
 * Blob config holding a cull state list and a spawn cull state for traffic nodes, and the same
 * pair for pedestrian nodes. A component references the blob.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct CitySpawnConfig
    {
        public CullStateList TrafficNodeStateList;
        public CullState TrafficSpawnStateNode;
        public CullStateList PedestrianNodeStateList;
        public CullState PedestrianSpawnStateNode;
    }

    public struct CitySpawnConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<CitySpawnConfig> Config;
    }
}
