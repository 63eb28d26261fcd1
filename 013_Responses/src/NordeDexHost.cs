using System;

/// <summary>
/// Where the report service is reached. The client's three addresses are fixed hosts; when Url is set (at start
/// from the NORDEDEX_URL environment variable) their scheme, host and port are replaced by it, so the client talks
/// to a service on this machine. With no setting they stay as they are.
/// </summary>
public static class NordeDexHost
{
    public static string Url { get; set; } = Environment.GetEnvironmentVariable("NORDEDEX_URL");

    public static string Resolve(string fixedUrl)
    {
        if (string.IsNullOrEmpty(Url))
            return fixedUrl;
        return Url.TrimEnd('/') + new Uri(fixedUrl).PathAndQuery;
    }
}
