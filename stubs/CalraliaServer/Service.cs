// Stand-in for the CALRALIA service, which can't be had here. It pairs devices for real (the
// phone's side is GET /pair?code=…), always refuses the device access check (402 for a paired
// device), and serves playlists, channels, movies, EPG and the Windows release from data.json.
// Start: dotnet run --project stubs/CalraliaServer --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CalraliaServer;

public static class Service
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        JsonArray playlists = data["playlists"]!.AsArray();
        var pairings = new ConcurrentDictionary<string, PendingPairing>();
        var tokens = new ConcurrentDictionary<string, bool>();

        string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        IResult NotFound() => Error(404, "Nije pronađeno.");
        JsonNode? Playlist(string id) => playlists.FirstOrDefault(p => (string?)p!["id"] == id);
        // Every /api call with a token checks only that the token is known.
        IResult Authorized(HttpRequest r, Func<IResult> answer) =>
            r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && tokens.ContainsKey(h[7..])
                ? answer() : Error(401, "Uređaj nije povezan.");

        app.MapPost("/api/pairings", (HttpRequest r) =>
        {
            var p = new PendingPairing(Random(), Random(), RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"));
            pairings[p.PairingId] = p;
            return Results.Json(new { p.PairingId, p.PollToken, p.Code, PairUrl = $"{Origin(r)}/pair?code={p.Code}" });
        });
        app.MapGet("/api/pairings/{id}", (string id, string? pollToken) =>
            !pairings.TryGetValue(id, out var p) || p.PollToken != pollToken ? NotFound()
            : p.Token is null ? Results.StatusCode(202)
            : Results.Json(new { token = p.Token }));
        // The owner's phone opens this after scanning the QR code.
        app.MapGet("/pair", (string code) =>
        {
            if (pairings.Values.FirstOrDefault(p => p.Code == code && p.Token is null) is not { } p)
                return NotFound();
            tokens[p.Token = Random()] = true;
            return Results.Text("Uređaj je povezan.");
        });

        // The trial/access check: a paired device's access has always expired here.
        app.MapGet("/api/device/status", (HttpRequest r) =>
            Authorized(r, () => Error(402, "Pristup ovom uređaju je istekao.")));
        app.MapGet("/api/playlists", (HttpRequest r) => Authorized(r, () =>
            Results.Json(playlists.Select(p => new { id = (string?)p!["id"], name = (string?)p["name"], kind = (string?)p["kind"] }))));
        app.MapGet("/api/playlists/{id}/{list:regex(^(live|movies)$)}", (HttpRequest r, string id, string list) =>
            Authorized(r, () => Playlist(id)?[list] is { } channels ? Results.Json(channels) : NotFound()));
        app.MapGet("/api/playlists/{id}/epg/{streamId}", (HttpRequest r, string id, string streamId) => Authorized(r, () =>
            Playlist(id) is { } p && p["live"]!.AsArray().Any(c => (string?)c!["streamId"] == streamId)
                ? Results.Json(p["epg"]?[streamId] ?? new JsonArray()) : NotFound()));

        string? installer = (string?)data["release"]?["installer"];
        string InstallerPath() => Path.Combine(AppContext.BaseDirectory, installer!);
        app.MapGet("/api/releases/windows/latest", (HttpRequest r) => installer is null ? Results.NoContent() :
            Results.Json(new
            {
                Version = (string?)data["release"]!["version"],
                VersionName = (string?)data["release"]!["version"],
                InstallerUrl = $"{Origin(r)}/downloads/{installer}",
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(InstallerPath()))),
            }));
        app.MapGet("/downloads/{name}", (string name) =>
            name == installer ? Results.File(InstallerPath(), "application/octet-stream") : NotFound());
        return app;
    }

    private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private sealed record PendingPairing(string PairingId, string PollToken, string Code)
    {
        public string? Token { get; set; }
    }
}
