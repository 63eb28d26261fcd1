/*
 * Puts the blob of bench sitting speeds, distances and times on an entity.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct BenchConfigReference : IComponentData
    {
        public BlobAssetReference<BenchConfig> Config;
    }
}
