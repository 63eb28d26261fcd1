namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// How cars drive: BrakingRate is the throttle share used to brake when over the limit.
    /// </summary>
    public struct TrafficSettingsConfigBlob
    {
        public float BrakingRate;
    }
}
