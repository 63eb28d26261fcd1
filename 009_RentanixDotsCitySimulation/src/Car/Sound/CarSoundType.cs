namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    /// <summary>
    /// The sounds a car plays; the values index the sound arrays of the car shared config.
    /// </summary>
    public enum CarSoundType
    {
        EngineLoop,
        Ignition,
        EngineStop,
    }
}
