/*
 * Puts the blob of antistuck settings, the escape target's offset, on an entity.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct AntistuckConfigReference : IComponentData
    {
        public BlobAssetReference<AntistuckConfig> Config;
    }
}
