namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How cars drive, in m/s and m/s2: BrakingRate is the throttle share used to brake when
    /// over the limit.
    /// </summary>
    public struct TrafficSettingsConfigBlob
    {
        public float BrakingRate;
        public float MaxCarSpeed;
        public float Acceleration;
        public float BrakePower;
    }
}
