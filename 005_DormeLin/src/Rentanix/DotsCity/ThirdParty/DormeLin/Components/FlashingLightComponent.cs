/*
 * Per-entity float that Unity's entity rendering exposes to shaders as `_SirenOn`.
 */
using Unity.Entities;
using Unity.Rendering;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Components
{
    [MaterialProperty("_SirenOn")]
    public struct FlashingLightComponent : IComponentData
    {
        public float Value;
    }
}
