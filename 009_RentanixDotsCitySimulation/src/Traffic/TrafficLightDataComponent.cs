using Rentanix.Gameplay.Road;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The state of the light of the lane node ending the car's path (None without a light).
    /// </summary>
    public struct TrafficLightDataComponent : IComponentData
    {
        public LightState LightStateOfTargetNode;
    }
}
