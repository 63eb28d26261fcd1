/*
 * Exposes a read-only blob of MiscConversionSettings to ECS queries through one component field.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    public struct MiscConversionSettingsReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<MiscConversionSettings> Config;
    }
}
