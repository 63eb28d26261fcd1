using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Enabled while the entity takes part in the simulation; disabled when it is pooled or dead.
    /// </summary>
    public struct AliveTag : IComponentData, IEnableableComponent
    {
    }
}
