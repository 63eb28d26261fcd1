using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The lamps a car shows.
    /// </summary>
    public struct VehicleLightComponent : IComponentData
    {
        public BlinkerState BlinkerState;
        public bool Reverse;
        public bool EngineOn;
        public bool Braking;
    }
}
