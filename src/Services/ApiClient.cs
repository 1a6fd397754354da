/*
 * Talks to the CALRALIA HTTP service in JSON over one shared HttpClient. Every public call builds
 * a path relative to BaseUri and goes through SendAsync, which uses POST when a body is given and
 * GET otherwise, adds the bearer token when one is passed, and turns network errors and
 * non-success statuses into ApiFailure. FetchAsync adds JSON decoding on top. Pairing takes two
 * steps: CreatePairingAsync returns ids and a poll token, then PollPairingAsync is called again
 * until it returns the device token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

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
        // Start times may arrive as Unix seconds; these are converted to local time and shown as
        // hours and minutes.
        if (long.TryParse(value, out var n))
            return DateTimeOffset.FromUnixTimeSeconds(n).ToLocalTime().ToString("HH:mm");
        // Otherwise characters 11 to 15 are taken, which is the HH:mm part of an ISO-style
        // timestamp; shorter text is returned as is and null becomes empty.
        return value is { Length: >= 16 } s ? s[11..16] : (value ?? "");
    }
}

public sealed record Pairing(string PairingId, string PollToken, string Code, string PairUrl);
public sealed record AppRelease(Version Version, string VersionName, Uri InstallerUrl, string Sha256);

/// <summary>
/// StatusCode is null when the server could not be reached or a downloaded installer failed its
/// hash check.
/// </summary>
public sealed class ApiFailure : Exception
{
    public ApiFailure(string message, int? statusCode = null) : base(message) => StatusCode = statusCode;
    public int? StatusCode { get; }
}

/// <summary>
/// The CALRALIA service: pairing, the access check, playlists and their lists, EPG and releases.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, so PairingId maps to
    /// pairingId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new();

    public ApiClient(string baseUrl) => BaseUri = new Uri(baseUrl.TrimEnd('/') + "/");

    public Uri BaseUri { get; }

    /// <summary>
    /// The body makes SendAsync use POST; no token is sent because the device has none yet.
    /// </summary>
    public Task<Pairing> CreatePairingAsync(string installationId, CancellationToken ct) =>
        FetchAsync<Pairing>("api/pairings", null, ct,
            JsonContent.Create(new { installationId, platform = "windows" }, options: Json));

    /// <summary>Null while the phone has not confirmed, the device token once it has.</summary>
    public async Task<string?> PollPairingAsync(Pairing pairing, CancellationToken ct)
    {
        using var response = await SendAsync($"api/pairings/{Uri.EscapeDataString(pairing.PairingId)}" +
            $"?pollToken={Uri.EscapeDataString(pairing.PollToken)}", null, ct);
        // 202 Accepted means the phone has not confirmed yet. Any other success is read as a
        // PairingResult, and an empty JSON result also gives null. Error statuses have already
        // thrown in SendAsync.
        return response.StatusCode == HttpStatusCode.Accepted
            ? null
            : (await response.Content.ReadFromJsonAsync<PairingResult>(Json, ct))?.Token;
    }

    /// <summary>Returns when this device may watch, else throws ApiFailure with the status.</summary>
    public async Task CheckStatusAsync(string token) =>
        (await SendAsync("api/device/status", token, default)).Dispose();

    public Task<List<Playlist>> PlaylistsAsync(string token) =>
        FetchAsync<List<Playlist>>("api/playlists", token, default);

    public Task<List<Channel>> LoadChannelsAsync(Playlist playlist, string token, CancellationToken ct) =>
        FetchAsync<List<Channel>>(PlaylistPath(playlist) + "/live", token, ct);

    public Task<List<Channel>> LoadMoviesAsync(Playlist playlist, string token, CancellationToken ct) =>
        FetchAsync<List<Channel>>(PlaylistPath(playlist) + "/movies", token, ct);

    /// <summary>
    /// A channel without a StreamId is requested with an empty final segment.
    /// </summary>
    public Task<List<EpgProgram>> LoadEpgAsync(Playlist playlist, Channel channel, string token) =>
        FetchAsync<List<EpgProgram>>(PlaylistPath(playlist) + "/epg/" + Uri.EscapeDataString(channel.StreamId ?? ""),
            token, default);

    /// <summary>Null when no release is offered.</summary>
    public async Task<AppRelease?> LatestReleaseAsync()
    {
        using var response = await SendAsync("api/releases/windows/latest", null, default);
        // The server answers 204 No Content when there is no release.
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await response.Content.ReadFromJsonAsync<AppRelease>(Json);
    }

    /// <summary>
    /// Downloads the installer to a temporary file and checks its SHA-256; a file that does not
    /// match is deleted.
    /// </summary>
    public async Task<string> DownloadReleaseAsync(AppRelease release, IProgress<double> progress)
    {
        // InstallerUrl is absolute, so resolving it against BaseUri leaves it unchanged. No token
        // is sent.
        using var response = await SendAsync(release.InstallerUrl.AbsoluteUri, null, default);
        // ContentLength is null when the server does not send it. Then only the final report of 1
        // is made.
        long? total = response.Content.Headers.ContentLength;
        // A fresh GUID in the name stops repeated downloads of the same version from colliding.
        string path = Path.Combine(Path.GetTempPath(), $"CALRALIA-{release.VersionName}-{Guid.NewGuid():N}.exe");
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Both streams close before the hash check, so the catch can delete the file.
            await using (Stream input = await response.Content.ReadAsStreamAsync())
            await using (FileStream output = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // For example, 40,960 of 163,840 bytes reports 0.25. The total > 0 test is
                    // false for null, which also avoids dividing by zero.
                    if (total > 0) progress.Report((double)done / total.Value);
                }
            }
            // ToHexString gives uppercase hex, so the comparison with the published digest ignores
            // case.
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new ApiFailure("Preuzeta datoteka nije ispravna. Pokušajte ponovo.");
        }
        catch
        {
            // An I/O error or a hash mismatch removes the partial or rejected file before the
            // exception is rethrown.
            File.Delete(path);
            throw;
        }
        progress.Report(1);
        return path;
    }

    // ---- helpers ------------------------------------------------------------

    private static string PlaylistPath(Playlist playlist) => "api/playlists/" + Uri.EscapeDataString(playlist.Id);

    private async Task<T> FetchAsync<T>(string path, string? token, CancellationToken ct, HttpContent? body = null)
    {
        using var response = await SendAsync(path, token, ct, body);
        // A JSON null becomes ApiFailure carrying the status code. A body that is not valid JSON
        // throws JsonException instead.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
            ?? throw new ApiFailure("Server je poslao prazan odgovor.", (int)response.StatusCode);
    }

    /// <summary>A GET, or a POST when there is a body. Every answer that is not a success throws.</summary>
    private async Task<HttpResponseMessage> SendAsync(string path, string? token, CancellationToken ct,
        HttpContent? body = null)
    {
        // Disposing the request also disposes its body content.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(BaseUri, path)) { Content = body };
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so each caller must dispose the
            // response to free the connection.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // This covers network errors and HttpClient's own timeout, which is a cancellation the
            // caller did not ask for. A cancellation through ct is not caught and propagates
            // unchanged.
            throw new ApiFailure("Server nije dostupan. Provjerite internet vezu i pokušajte ponovo.");
        }
        // On success the caller takes ownership of the response and must dispose it.
        if (response.IsSuccessStatusCode)
            return response;
        using (response)
        {
            string? error = null;
            // The message comes from an "error" field in a JSON body. When the body is not JSON,
            // the generic text with the status number is used instead.
            try { error = JsonSerializer.Deserialize<ErrorBody>(await response.Content.ReadAsStringAsync(ct), Json)?.Error; }
            catch (JsonException) { }
            throw new ApiFailure(error ?? $"Greška servera ({(int)response.StatusCode}).", (int)response.StatusCode);
        }
    }

    private sealed record PairingResult(string Token);
    private sealed record ErrorBody(string? Error);
}
