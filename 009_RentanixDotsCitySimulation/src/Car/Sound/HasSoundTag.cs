using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    /// <summary>
    /// Enabled while the car's engine sound is on.
    /// </summary>
    public struct HasSoundTag : IComponentData, IEnableableComponent
    {
    }
}
