/*
 * Wraps a BlobAssetReference so systems can read PedestrianSpawnSettings through a component
 * query.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianSpawnSettingsReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<PedestrianSpawnSettings> Config;
    }
}
