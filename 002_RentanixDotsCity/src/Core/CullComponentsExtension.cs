/*
 * Builds the component set an entity needs to take part in culling, so a caller can add all of it
 * in one structural change.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public static class CullComponentsExtension
    {
        /// <summary>
        /// The cull state, its tags and the baking tag that sets the initial state.
        /// </summary>
        public static ComponentTypeSet GetComponentSet(this CullStateList cullStateList)
        {
            // Only Hide adds PreInitInCameraTag, and entities carrying it are left out of
            // CalcCullingSystem's query.
            if (cullStateList == CullStateList.Hide)
            {
                return new ComponentTypeSet(typeof(CullStateComponent), typeof(CullStateBakingTag), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag), typeof(PreInitInCameraTag));
            }

            return new ComponentTypeSet(typeof(CullStateComponent), typeof(CullStateBakingTag), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag));
        }

        /// <summary>
        /// The Default list, without PreInitInCameraTag.
        /// </summary>
        public static ComponentTypeSet GetComponentSet()
        {
            return GetComponentSet(CullStateList.Default);
        }
    }
}
