using System.Security.Cryptography;
using System.Text;

public static class GlobalFunctions
{
    public static readonly GamePlayerPrefs playerPrefs = new GamePlayerPrefs();

    /// <summary>
    /// The check sent with a login: the SHA-256 of the Steam id, in lower-case hex.
    /// </summary>
    public static string GenerateCheckString(string steamId)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(steamId ?? ""));
        var check = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            check.Append(b.ToString("x2"));
        return check.ToString();
    }
}
