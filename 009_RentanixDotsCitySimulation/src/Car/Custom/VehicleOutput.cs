using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// Enabled while the vehicle's wheels are driven.
    /// </summary>
    public struct VehicleOutput : IComponentData, IEnableableComponent
    {
        public float MaxWheelRotationSpeed;
    }
}
