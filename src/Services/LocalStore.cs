/*
 * Keeps the app's local state in one per-user folder. The installation id is stored as plain text
 * and the settings as plain JSON. The device token, the playlist list and the per-playlist channel
 * caches are encrypted with Windows DPAPI for the current user. Each path goes through PathOf,
 * which creates the folder on demand, so no call needs setup first. Protected reads return null
 * for a missing or undecryptable file, and the typed readers also return null for bad JSON, so
 * callers treat corruption like absence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalraLia.Windows.Services;

/// <summary>
/// Everything stored locally. Tokens are protected with the current user's scope, so
/// another account on the same machine cannot read them.
/// </summary>
public static class LocalStore
{
    /// <summary>
    /// These bytes are mixed into every Protect and Unprotect call. Changing them makes all
    /// existing protected files read as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALRALIA Windows v1");

    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALRALIA");

    private static string PathOf(string name)
    {
        // This runs on every access, so the folder is recreated if it was deleted while the app
        // runs.
        Directory.CreateDirectory(Root);
        return Path.Combine(Root, name);
    }

    /// <summary>Installation id, created on first use.</summary>
    public static string InstallationId()
    {
        var f = PathOf("installation-id");
        // A missing or unparsable file is overwritten with a new id.
        if (File.Exists(f) && Guid.TryParse(File.ReadAllText(f).Trim(), out var g))
            return g.ToString();
        var fresh = Guid.NewGuid().ToString();
        File.WriteAllText(f, fresh);
        return fresh;
    }

    public static string? Token
    {
        // The token is null when the file is missing or cannot be decrypted, for example under
        // another Windows account.
        get => ReadProtected("device-token.bin") is { } b ? Encoding.UTF8.GetString(b) : null;
        set
        {
            // Assigning null deletes the file rather than storing an empty value.
            if (value is null) { Delete("device-token.bin"); return; }
            WriteProtected("device-token.bin", Encoding.UTF8.GetBytes(value));
        }
    }

    public static Settings LoadSettings()
    {
        try
        {
            var f = PathOf("settings.json");
            if (File.Exists(f))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(f)) ?? new Settings();
        }
        catch (Exception) { }
        return new Settings();
    }

    /// <summary>
    /// Settings are written directly, without the temp-file step used for protected files.
    /// </summary>
    public static void SaveSettings(Settings settings) =>
        File.WriteAllText(PathOf("settings.json"), JsonSerializer.Serialize(settings));

    public static void WritePlaylists(List<Playlist> playlists) =>
        WriteProtected("playlists.bin", JsonSerializer.SerializeToUtf8Bytes(playlists));

    public static List<Playlist>? ReadPlaylists() =>
        ReadProtected("playlists.bin") is { } b ? TryDeserialize<List<Playlist>>(b) : null;

    /// <summary>
    /// The cache is stamped with the UTC write time, so its age can be read from SavedAt.
    /// </summary>
    public static void WriteChannels(string playlistId, bool movies, List<Channel> channels) =>
        WriteProtected(CacheName(playlistId, movies),
            JsonSerializer.SerializeToUtf8Bytes(new ChannelCache(DateTimeOffset.UtcNow, channels)));

    public static ChannelCache? ReadChannels(string playlistId, bool movies) =>
        ReadProtected(CacheName(playlistId, movies)) is { } b ? TryDeserialize<ChannelCache>(b) : null;

    /// <summary>Sign-out wipes the session, not the installation id.</summary>
    public static void ClearSession()
    {
        Delete("device-token.bin");
        Delete("playlists.bin");
        if (!Directory.Exists(Root)) return;
        // Channel caches are matched by their prefix, because their hashed names cannot be rebuilt
        // without the playlist ids.
        foreach (var f in Directory.EnumerateFiles(Root, "list-*.bin"))
            File.Delete(f);
    }

    // ---- helpers ------------------------------------------------------------

    private static string CacheName(string playlistId, bool movies)
    {
        // Hashing gives a fixed-length, filename-safe name for any id. The first 16 hex characters
        // are kept, so one playlist yields list-<16 hex>-live.bin and list-<16 hex>-vod.bin.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(playlistId)))[..16].ToLowerInvariant();
        return $"list-{hash}-{(movies ? "vod" : "live")}.bin";
    }

    private static T? TryDeserialize<T>(byte[] bytes)
    {
        // Only JSON errors are caught; a JSON null still returns null.
        try { return JsonSerializer.Deserialize<T>(bytes); }
        catch (JsonException) { return default; }
    }

    private static void WriteProtected(string name, byte[] data)
    {
        var file = PathOf(name);
        var tmp = file + ".tmp";
        File.WriteAllBytes(tmp, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        // Writing to a temp file and then renaming it replaces the old file in one step, so an
        // interrupted write leaves the previous copy rather than a half-written one.
        File.Move(tmp, file, overwrite: true);
    }

    private static byte[]? ReadProtected(string name)
    {
        var file = PathOf(name);
        if (!File.Exists(file)) return null;
        try { return ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; /* different user/machine - ignore */ }
    }

    private static void Delete(string name)
    {
        var file = PathOf(name);
        if (File.Exists(file)) File.Delete(file);
    }
}

// ---- Models ------------------------------------------------------------------

public sealed record ChannelCache(DateTimeOffset SavedAt, List<Channel> Channels);

/// <summary>Remembers what was open last time. No credentials.</summary>
public sealed class Settings
{
    public string? LastPlaylistId { get; set; }
    public string? LastChannelUrl { get; set; }
    /// <summary>
    /// The default of 80 applies to new objects and to settings JSON that lacks this property.
    /// </summary>
    public int Volume { get; set; } = 80;
    public string? DeviceCode { get; set; }
    public int AutoRefreshHours { get; set; }
}
