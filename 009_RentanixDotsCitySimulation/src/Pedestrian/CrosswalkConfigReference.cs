/*
 * Component holding a reference to the shared CrosswalkConfig blob.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct CrosswalkConfigReference : IComponentData
    {
        public BlobAssetReference<CrosswalkConfig> Config;
    }
}
