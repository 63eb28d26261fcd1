using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// A car whose vehicle the game controls (its prefab has the game's vehicle settings) steers it
    /// through VehicleInputReader.SteeringInput; MaxSteeringAngle (radians) is full lock.
    /// </summary>
    public struct CustomSteeringData : IComponentData
    {
        public float MaxSteeringAngle;
    }
}
