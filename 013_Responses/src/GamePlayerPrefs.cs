using UnityEngine;

/// <summary>
/// The game's preferences, kept in the engine's PlayerPrefs.
/// </summary>
public class GamePlayerPrefs
{
    public string GetString(string key) => PlayerPrefs.GetString(key);
}
