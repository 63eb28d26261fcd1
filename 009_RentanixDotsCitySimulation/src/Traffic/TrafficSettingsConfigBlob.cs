using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How cars drive, in m/s and m/s2: BrakingRate is the throttle share used to brake when
    /// over the limit. Cars whose vehicle the game controls steer by the desired steering angle, or
    /// with UseSteeringDamping by the angle the car has turned to, limited by the steering power
    /// curve over speed with LimitSteeringPower.
    /// </summary>
    public struct TrafficSettingsConfigBlob
    {
        public float BrakingRate;
        public float MaxCarSpeed;
        public float Acceleration;
        public float BrakePower;
        public bool UseSteeringDamping;
        public bool LimitSteeringPower;
        public BlobAssetReference<TrafficSteeringPowerCurve> SteeringPowerCurve;
    }
}
