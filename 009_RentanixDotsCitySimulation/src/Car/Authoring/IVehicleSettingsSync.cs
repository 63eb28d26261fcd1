namespace Rentanix.DotsCity.Simulation.Car.Authoring
{
    public interface IVehicleSettingsSync
    {
        /// <summary>Copies the settings of a source controller of the same kind.</summary>
        void Sync(object sourceObject);
    }
}
