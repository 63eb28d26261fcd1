using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Enabled while the wheel entity is turned by its car.
    /// </summary>
    public struct WheelHandlingTag : IComponentData, IEnableableComponent
    {
    }
}
