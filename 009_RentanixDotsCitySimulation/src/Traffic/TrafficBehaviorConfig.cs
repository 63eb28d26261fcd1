using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// A driver profile: its weight and the min/max (x/y) ranges its rates are rolled from.
    /// </summary>
    public struct TrafficBehaviorConfig
    {
        public float Weight;
        public float2 TailgateRate;
        public float2 AccelerationRate;
        public float2 SpeedingRate;
        public float2 IdleInputDuration;
        public float2 ChangeLaneDuration;
        public float2 ApproachDistanceRate;
        public float2 ApproachDistanceRateSoft;
    }
}
