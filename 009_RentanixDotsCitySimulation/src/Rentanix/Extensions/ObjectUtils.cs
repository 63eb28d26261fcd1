/*
 * A thin pass-through to Unity's Object.FindObjectOfType, with the option to include inactive
 * objects.
 */
namespace Rentanix.Extensions
{
    public static class ObjectUtils
    {
        public static T FindObjectOfType<T>(bool includeInactive) where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectOfType<T>(includeInactive);
        }
    }
}
