// Stand-in for Unity.Collections (Unity engine): just what this project calls.
using System.Collections.Generic;

namespace Unity.Collections
{
    public static class ListExtensions
    {
        // Removes the first occurrence by moving the last element into its place (order not kept).
        public static bool RemoveSwapBack<T>(this List<T> list, T value)
        {
            int index = list.IndexOf(value);
            if (index < 0)
            {
                return false;
            }
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
            return true;
        }
    }
}
