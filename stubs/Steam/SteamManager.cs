// Stand-in for the Steam sign-in service (SteamManager over Steamworks): the local user is the signed-in player.
using System;

public class SteamManager
{
    private static SteamManager instance;

    public static SteamManager Instance => instance ??= new SteamManager();

    // The player's SteamID64: an individual account, account number 1.
    public string SteamId => "76561197960265729";

    public string GetUserName() => Environment.UserName;

    // Steam opens its overlay on the game's store page; here the request is logged.
    public void OpenSteamReviewPage() => Console.WriteLine("Steam: review page of the game opened");
}
