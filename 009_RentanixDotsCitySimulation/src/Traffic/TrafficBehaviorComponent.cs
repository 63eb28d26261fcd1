using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The car's driver, rolled from a driver profile: SpeedingRate scales the lane limit,
    /// AccelerationRate eases the throttle in, IdleInputDuration is the wait before pulling away
    /// (InputTime is when it ends).
    /// </summary>
    public struct TrafficBehaviorComponent : IComponentData
    {
        public float TailgateRate;
        public float SpeedingRate;
        public float AccelerationRate;
        public float IdleInputDuration;
        public float InputTime;
        public float ApproachDistanceRate;
        public float ApproachDistanceRateSoft;
    }
}
