using System.Collections.Generic;

namespace Rentanix.Extensions
{
    public static class ListExtension
    {
        /// <summary>
        /// Adds the item unless the list holds it already; true when it was added.
        /// </summary>
        public static bool TryToAdd<T>(this List<T> list, T item)
        {
            if (list.Contains(item))
            {
                return false;
            }

            list.Add(item);
            return true;
        }

        /// <summary>
        /// Removes the item if the list holds it; true when it was removed.
        /// </summary>
        public static bool TryToRemove<T>(this List<T> list, T item)
        {
            return list.Remove(item);
        }
    }
}
