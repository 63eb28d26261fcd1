using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>Enabled while the entity is close to the camera but not in view.</summary>
    public struct InPermittedRangeTag : IComponentData, IEnableableComponent { }

    public struct CulledEventTag : IComponentData, IEnableableComponent { }

    public struct PreInitInCameraTag : IComponentData, IEnableableComponent { }

    public struct InViewOfCameraTag : IComponentData, IEnableableComponent { }

    /// <summary>Enabled while the entity is back in its pool.</summary>
    public struct PooledEventTag : IComponentData, IEnableableComponent { }

    public struct PoolableTag : IComponentData { }

    public struct CullPointTag : IComponentData { }

    public struct CullPhysicsTag : IComponentData { }

    public struct CustomCullPhysicsTag : IComponentData { }

    public struct CullStateBakingTag : IComponentData { }
}
