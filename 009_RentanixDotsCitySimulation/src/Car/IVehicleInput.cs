namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Driving input of a mono car, written by the entity side and read by the car's controller.
    /// </summary>
    public interface IVehicleInput
    {
        float Throttle { get; set; }
        float Steering { get; set; }
        bool Handbrake { get; set; }
    }
}
