/*
 * Component that exposes the PedestrianSettings blob read-only to systems querying for it.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianSettingsReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<PedestrianSettings> Config;
    }
}
