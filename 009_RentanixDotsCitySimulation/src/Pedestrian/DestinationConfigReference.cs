/*
 * Component holding a reference to the shared DestinationConfig blob.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct DestinationConfigReference : IComponentData
    {
        public BlobAssetReference<DestinationConfig> Config;
    }
}
