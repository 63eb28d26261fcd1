/// <summary>
/// The game's texts in the current language, English, in which NordeDex texts are keyed by their own text.
/// </summary>
public static class LocaManager
{
    public static string GetCurrentLanguageCode() => "en";

    public static string GetNordeDex(string key) => key;

    public static string GetNordeDex(string key, string argument) => GetNordeDex(key) + " " + argument;
}
