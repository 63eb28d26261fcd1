using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Degrees per second the car turns toward its waypoint.
    /// </summary>
    public struct TrafficRotationSpeedComponent : IComponentData
    {
        public float Value;
    }
}
