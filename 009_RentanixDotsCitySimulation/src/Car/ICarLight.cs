namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Shows a car's light state on its GameObject.
    /// </summary>
    public interface ICarLight
    {
        void UpdateState(in VehicleLightComponent vehicleLightComponent);
    }
}
