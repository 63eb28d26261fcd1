// Stand-in for UnityEngine.PlayerPrefs (Unity engine): kept in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values last only as long as the process. Unity writes PlayerPrefs to disk, so there they
        /// outlast it.
        /// </summary>
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") =>
            s_strings.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => s_strings[key] = value;
    }
}
