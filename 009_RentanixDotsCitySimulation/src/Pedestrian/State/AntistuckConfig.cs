namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// How far a stuck pedestrian's escape target lies from it.
    /// </summary>
    public struct AntistuckConfig
    {
        public float TargetPointOffset;
    }
}
