/*
 * Per-entity float4 colour that Entities Graphics uploads into each rendered instance's "_Color"
 * shader property.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    [MaterialProperty("_Color")]
    public struct CarColor : IComponentData
    {
        public float4 Value;
    }
}
