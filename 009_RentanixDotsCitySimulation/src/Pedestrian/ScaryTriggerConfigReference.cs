/*
 * Component that references the read-only ScaryTriggerConfig blob for systems that query it.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct ScaryTriggerConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<ScaryTriggerConfig> Config;
    }
}
