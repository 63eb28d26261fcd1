using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    /// <summary>
    /// Baked onto A* agent prefabs in place of the managed ManagedState, which
    /// AstarManagedStateInitSystem adds at runtime.
    /// </summary>
    public struct ManagedStateInit : IComponentData
    {
    }
}
