/*
 * Holds the baked NavAgentConfig blob for systems to read.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    public struct NavAgentConfigReference : IComponentData
    {
        public BlobAssetReference<NavAgentConfig> Config;
    }
}
