/*
 * Points at the navigation path agent config blob used for traffic cars.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficPathAgentConfigReference : IComponentData
    {
        public BlobAssetReference<PathAgentConfig> Config;
    }
}
