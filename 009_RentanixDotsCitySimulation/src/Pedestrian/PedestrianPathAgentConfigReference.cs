/*
 * Component holding a blob reference to a pedestrian's PathAgentConfig.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianPathAgentConfigReference : IComponentData
    {
        public BlobAssetReference<PathAgentConfig> Config;
    }
}
