/*
 * Contract that lets a traffic car report whether it uses custom handling.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public interface ICustomTrafficCar
    {
        bool CustomHandling { get; }
    }
}
