using Unity.Entities;

namespace Rentanix.DotsCity.Common.Authoring
{
    /// <summary>
    /// Baking-time mark: the entity's physics components are removed after baking.
    /// </summary>
    public struct RemovePhysicsTag : IComponentData { }
}
