/*
 * Tests the app's local state without the service: how the API address is chosen, a settings save
 * and load with a fallback for a damaged file, and a stable installation id.
 */
using System.Runtime.CompilerServices;
using CalraLia.Windows.Services;

namespace CalraLia.Tests;

public class LocalTests
{
    /// <summary>LocalStore keeps its files in a fresh folder, so no earlier run's files count.</summary>
    [ModuleInitializer]
    internal static void FreshDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void Api_address_is_the_argument_then_the_environment_then_the_built_in_one()
    {
        // The variable is set so the argument can be seen to win over it; the argument is expected
        // to match case-insensitively, and the first of two is taken.
        Environment.SetEnvironmentVariable("CALRALIA_API_BASE_URL", "http://env.test");
        Assert.Equal("http://arg.test", AppInfo.ApiBaseUrl(["--verbose", "--API=http://arg.test", "--api=http://second.test"]));
        Assert.Equal("http://env.test", AppInfo.ApiBaseUrl(["--verbose"]));
        // An empty value deletes the variable, so with no argument only the built-in address is
        // left.
        Environment.SetEnvironmentVariable("CALRALIA_API_BASE_URL", "");
        Assert.Equal("https://calralia.example", AppInfo.ApiBaseUrl([]));
    }

    [Fact]
    public void Settings_are_restored_and_a_corrupt_file_gives_defaults()
    {
        LocalStore.SaveSettings(new Settings
        {
            LastPlaylistId = "p1", LastChannelUrl = "http://tv.test/1", Volume = 35, DeviceCode = "123456", AutoRefreshHours = 12,
        });
        Settings s = LocalStore.LoadSettings();
        Assert.Equal(("p1", "http://tv.test/1", 35, "123456", 12),
            (s.LastPlaylistId, s.LastChannelUrl, s.Volume, s.DeviceCode, s.AutoRefreshHours));

        // The path must be where LocalStore keeps its settings; text that is not JSON is expected
        // to load as default settings rather than throw.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CALRALIA", "settings.json"), "{ not json");
        s = LocalStore.LoadSettings();
        Assert.Equal((null, 80, 0), (s.LastPlaylistId, s.Volume, s.AutoRefreshHours));
    }

    [Fact]
    public void Installation_id_stays_the_same()
    {
        string id = LocalStore.InstallationId();
        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id, LocalStore.InstallationId());
    }
}
