// Stand-in for the Unity player: the game's boot of the feedback client (013), when the Player is given the report service's address.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace DotsCity.Player
{
    public static class NordeDexStart
    {
        public const string ProjectToken = "dotscity";
        public const string Version = "1.0";

        /// <summary>Points the client at the service, puts the dispatcher into the scene and starts the client with the signed-in Steam player.</summary>
        public static void Start(string url, TextWriter output)
        {
            NordeDexHost.Url = url;
            if (PlayerPrefs.GetString("uuid") == "")
                PlayerPrefs.SetString("uuid", Guid.NewGuid().ToString());
            new GameObject("Main Thread Dispatcher").AddComponent<UnityMainThreadDispatcher>();
            NordeDexManager.Init(ProjectToken, Version, SteamManager.Instance.SteamId);
            output.WriteLine($"NordeDex: reporting to {url} as {SteamManager.Instance.GetUserName()} ({SteamManager.Instance.SteamId}); playtime is sent each minute");
        }

        public static void Stop(TextWriter output)
        {
            // Requests run on worker threads: a sign-in sent in the last frames gets a moment to finish.
            for (int i = 0; i < 50 && NordeDexManager.Account == null && Time.unscaledTime >= 60f; i++)
                Thread.Sleep(100);
            output.WriteLine(NordeDexManager.Account == null
                ? "NordeDex: not signed in yet (the first playtime minute signs in)"
                : $"NordeDex: signed in as account {NordeDexManager.Account.id}");
        }
    }
}
