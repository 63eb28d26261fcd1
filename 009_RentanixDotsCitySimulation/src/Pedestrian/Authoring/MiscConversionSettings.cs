namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// Further conversion settings of pedestrian prefabs; none are read yet.
    /// </summary>
    public struct MiscConversionSettings
    {
    }
}
