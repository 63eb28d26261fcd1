using Unity.Entities;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// While enabled, the entity's pose is copied to its GameObject's Transform.
    /// </summary>
    public struct CopyTransformToGameObject : IComponentData, IEnableableComponent { }
}
