using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct TrafficBehaviorComponent : IComponentData
    {
        public float SpeedingRate;
        public float AccelerationRate;
        public float IdleInputDuration;
        public float InputTime;
    }
}
