namespace Rentanix.DotsCity.Simulation.Config
{
    public struct CommonGeneralSettingsData
    {
        public bool PropsDamageSupport;
    }
}
