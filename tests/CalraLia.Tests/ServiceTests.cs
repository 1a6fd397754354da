using System.Net;
using System.Net.Sockets;
using CalraLia.Windows.Services;
using Microsoft.AspNetCore.Builder;

namespace CalraLia.Tests;

/// <summary>Starts the service's stand-in (stubs/CalraliaServer) on a free loopback port.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port, and the chosen address is read from Urls once the
    /// server has started; Warning level keeps request logs out of the test output.
    /// </summary>
    private readonly WebApplication _server =
        CalraliaServer.Service.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public ApiClient Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        // The address is passed as an --api argument, which takes precedence over the environment
        // variable and the built-in address, so the client always reaches this server.
        Api = new ApiClient(AppInfo.ApiBaseUrl(["--api=" + _server.Urls.First()]));
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}

public class ServiceTests(ServiceFixture service) : IClassFixture<ServiceFixture>
{
    private ApiClient Api => service.Api;

    /// <summary>Pairs as the window and the owner's phone do, and gives the device token.</summary>
    private async Task<string> PairAsync()
    {
        Pairing pairing = await Api.CreatePairingAsync(Guid.NewGuid().ToString(), default);
        Assert.Matches("^[0-9]{6}$", pairing.Code);
        Assert.Null(await Api.PollPairingAsync(pairing, default));
        using (var phone = new HttpClient())
            (await phone.GetAsync(pairing.PairUrl + "&d=windows")).EnsureSuccessStatusCode();
        return Assert.IsType<string>(await Api.PollPairingAsync(pairing, default));
    }

    [Fact]
    public async Task Pairing_gives_a_token_once_the_phone_confirms() =>
        Assert.NotEmpty(await PairAsync());

    [Fact]
    public async Task Access_check_refuses_an_unknown_device_and_an_expired_one()
    {
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiFailure>(() => Api.CheckStatusAsync("unknown"))).StatusCode);
        string token = await PairAsync();
        Assert.Equal(402, (await Assert.ThrowsAsync<ApiFailure>(() => Api.CheckStatusAsync(token))).StatusCode);
    }

    [Fact]
    public async Task Unreachable_service_is_an_api_failure()
    {
        // Binding port 0 and stopping at once yields a port with no listener, so the connection is
        // refused and the expected ApiFailure has no HTTP status.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var failure = await Assert.ThrowsAsync<ApiFailure>(() => new ApiClient($"http://127.0.0.1:{port}").PlaylistsAsync("t"));
        Assert.Null(failure.StatusCode);
    }

    [Fact]
    public async Task Browsing_lists_playlists_live_channels_and_movies()
    {
        string token = await PairAsync();
        List<Playlist> playlists = await Api.PlaylistsAsync(token);
        Assert.Equal(["m3u", "xtream"], playlists.Select(p => p.Kind));
        Playlist m3u = playlists[0], xtream = playlists[1];

        List<Channel> live = await Api.LoadChannelsAsync(m3u, token, default);
        // Distinct keeps first-seen order, so this also checks the group order.
        Assert.Equal(["Informativni", "Sport", "Djeca"], live.Select(c => c.Group).Distinct());
        List<Channel> movies = await Api.LoadMoviesAsync(xtream, token, default);
        Assert.Contains(movies, m => m.Name == "Potjera" && m.Url.EndsWith(".mkv"));

        Assert.Equal(404, (await Assert.ThrowsAsync<ApiFailure>(() => Api.LoadMoviesAsync(m3u, token, default))).StatusCode);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiFailure>(() => Api.PlaylistsAsync("unknown"))).StatusCode);
    }

    [Fact]
    public async Task Epg_labels_read_unix_seconds_and_text_times()
    {
        string token = await PairAsync();
        Playlist xtream = (await Api.PlaylistsAsync(token)).Single(p => p.Kind == "xtream");
        List<Channel> live = await Api.LoadChannelsAsync(xtream, token, default);

        List<EpgProgram> news = await Api.LoadEpgAsync(xtream, live.Single(c => c.StreamId == "101"), token);
        // The expected label is local HH:mm, two spaces, then the title; converting with
        // ToLocalTime lets the test pass in any time zone.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1781276400).ToLocalTime().ToString("HH:mm") + "  Dnevnik", news[0].Label);
        List<EpgProgram> sport = await Api.LoadEpgAsync(xtream, live.Single(c => c.StreamId == "102"), token);
        // A start given as text is expected to appear unchanged.
        Assert.Equal("20:45  Derbi uživo", sport.Single().Label);
    }

    [Fact]
    public async Task Update_downloads_the_newer_release_and_rejects_a_wrong_checksum()
    {
        AppRelease release = Assert.IsType<AppRelease>(await Api.LatestReleaseAsync());
        Assert.True(release.Version > AppInfo.Version);

        var progress = new Recorder();
        string path = await Api.DownloadReleaseAsync(release, progress);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CALRALIA-Setup.exe")), File.ReadAllBytes(path));
        Assert.Equal(1, progress[^1]);
        // Order is a stable sort, so equality means the reported progress never went down.
        Assert.Equal(progress.Order(), progress);
        File.Delete(path);

        string pattern = $"CALRALIA-{release.VersionName}-*.exe";
        int before = Directory.GetFiles(Path.GetTempPath(), pattern).Length;
        // The download must fail once the checksum no longer matches, and it must leave no new
        // file matching the pattern in the temp folder.
        await Assert.ThrowsAsync<ApiFailure>(() =>
            Api.DownloadReleaseAsync(release with { Sha256 = new string('0', 64) }, new Recorder()));
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), pattern).Length);
    }

    private sealed class Recorder : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }
}
