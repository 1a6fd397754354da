using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraLia.Windows.Services;

/// <summary>
/// A playlist as this app sees it.
/// </summary>
public sealed record Playlist(string Id, string Name, string Kind)
{
    public override string ToString() => Name;
}

/// <summary>One channel inside a group.</summary>
public sealed record Channel(string Name, string Url, string Group, string? StreamId = null)
{
    public override string ToString() => Name;
}

public sealed record EpgProgram(string Title, string StartsAt, string EndsAt)
{
    public string Label => ShortTime(StartsAt) + "  " + Title;

    private static string ShortTime(string? value)
    {
        // Accepts Unix seconds, or text with the time at characters 11 to 16. For
        // "2024-05-01T18:30:00" this gives "18:30". Shorter text is shown as it stands.
        if (long.TryParse(value, out var n))
        {
            var t = DateTimeOffset.FromUnixTimeSeconds(n).ToLocalTime();
            return t.ToString("HH:mm");
        }
        return value is { Length: >= 16 } s ? s[11..16] : (value ?? "");
    }
}

public sealed record Pairing(string PairingId, string PollToken, string Code, string PairUrl);
public sealed record AppRelease(Version Version, string VersionName, Uri InstallerUrl, string Sha256);

public sealed class ApiFailure : Exception
{
    public ApiFailure(string message, int? statusCode = null) : base(message) => StatusCode = statusCode;
    public int? StatusCode { get; }
}
