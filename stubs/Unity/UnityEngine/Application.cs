// Stand-in for UnityEngine.Application (Unity engine): just what this project calls.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string s_persistentDataPath;

        public static event Action quitting;

        // A real folder that survives between runs, as the player's.
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                    s_persistentDataPath = Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "DotsCity");
                    Directory.CreateDirectory(s_persistentDataPath);
                }

                return s_persistentDataPath;
            }
        }

        // Nothing is opened; the request is logged.
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        // Raises quitting, as the player does on its way out; the host decides when to stop running frames.
        public static void Quit() => quitting?.Invoke();
    }
}
