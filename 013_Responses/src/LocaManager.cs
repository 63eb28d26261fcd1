using System.Collections.Generic;

/// <summary>
/// The game's texts in the current language, English. NordeDex texts are keyed by their English text; a key
/// differs from its text only where listed.
/// </summary>
public static class LocaManager
{
    private static readonly Dictionary<string, string> nordeDexTexts = new Dictionary<string, string>
    {
        { "Ope", "Open" }
    };

    public static string GetCurrentLanguageCode() => "en";

    public static string GetNordeDex(string key) => nordeDexTexts.TryGetValue(key, out var text) ? text : key;

    public static string GetNordeDex(string key, string argument) => GetNordeDex(key) + " " + argument;
}
