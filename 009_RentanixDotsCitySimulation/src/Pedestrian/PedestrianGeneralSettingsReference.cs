/*
 * Component that gives queries read-only access to the shared PedestrianGeneralSettingsData blob.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianGeneralSettingsReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<PedestrianGeneralSettingsData> Config;
    }
}
