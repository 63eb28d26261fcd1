/*
 * Read-only speed and steering limits a vehicle exposes; each member's comment gives its unit.
 */
namespace Rentanix.DotsCity.Simulation.Car.Authoring
{
    public interface IVehicleSettingsProvider
    {
        /// <summary>Km/h.</summary>
        float MaxSpeed { get; }

        /// <summary>Degrees.</summary>
        float MaxSteeringAngle { get; }
    }
}
