/*
 * Empty tag component: it holds no data, so only its presence on an entity carries meaning.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct CarColorPropagatedTag : IComponentData
    {

    }
}
