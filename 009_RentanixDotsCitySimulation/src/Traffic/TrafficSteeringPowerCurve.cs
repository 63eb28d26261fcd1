using Rentanix.DotsCity.Core;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// The share of full steering a car may use, sampled from standstill (first) to MaxSpeed (last).
    /// </summary>
    public struct TrafficSteeringPowerCurve
    {
        public BlobArray<float> Values;
        public float MaxSpeed;

        public float Evaluate(float speed) => BlobCurveUtils.Evaluate(ref Values, MaxSpeed > 0 ? speed / MaxSpeed : 0);
    }
}
