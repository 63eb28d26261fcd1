using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Per car: top speed and the accelerations of throttle and brake, in m/s and m/s2; AdditionalSettings: its rotation lerps.
    /// </summary>
    public struct TrafficSettingsComponent : IComponentData
    {
        public float MaxSpeed;
        public float Acceleration;
        public float BrakePower;
        public TrafficAdditionalSettings AdditionalSettings;
        /// <summary>Radians.</summary>
        public float MaxSteerAngle;
    }
}
