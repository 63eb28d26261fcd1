using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Sound
{
    /// <summary>
    /// A sound entity played once at its position and then destroyed.
    /// </summary>
    public struct OneShot : IComponentData
    {
    }
}
