using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// The components the culling systems read and switch on an entity.
    /// </summary>
    public static class CullComponentsExtension
    {
        public static ComponentTypeSet GetComponentSet() => GetComponentSet(CullStateList.Default);

        public static ComponentTypeSet GetComponentSet(this CullStateList cullStateList)
        {
            if (cullStateList == CullStateList.Hide)
            {
                return new ComponentTypeSet(typeof(CullStateComponent), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag), typeof(PreInitInCameraTag));
            }

            return new ComponentTypeSet(typeof(CullStateComponent), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag));
        }
    }
}
