/*
 * The entity's current cull state, which CalcCullingSystem compares against before changing it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct CullStateComponent : IComponentData
    {
        public CullState State;
    }
}
