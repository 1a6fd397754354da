using System;
using System.Reflection;
using System.Text.Json;

namespace CalraLia.Windows.Services;

/// <summary>
/// Build identity and the service address.
/// </summary>
public static class AppInfo
{
    /// <summary>The version this build was compiled as, normally from the csproj.</summary>
    public static Version Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0))
            : new Version(1, 0, 0);

    /// <summary>
    /// Three-part form, so a build number of 0 still shows, e.g. "1.4.0".
    /// </summary>
    public static string VersionName => Version.ToString(3);

    /// <summary>
    /// Precedence is a "--api=" argument, then CALRALIA_API_BASE_URL, then the built-in address. An
    /// empty environment value counts as unset.
    /// </summary>
    public static string ApiBaseUrl(string[] args)
    {
        foreach (var a in args)
        {
            // The prefix match ignores case, and the first match wins. "--api=" with nothing after
            // it returns an empty string.
            if (a.StartsWith("--api=", StringComparison.OrdinalIgnoreCase))
                return a[6..];
        }
        return Environment.GetEnvironmentVariable("CALRALIA_API_BASE_URL") is { Length: > 0 } e
            ? e
            : "https://calralia.example";
    }
}
