/*
 * Drives a desktop IPTV player window: it pairs the installation with the backend through a QR
 * code, then lists the account's playlists, categories and channels and plays the chosen stream
 * with LibVLC. On load, StartAsync goes to pairing when no token is stored, otherwise to browsing,
 * and HandleAccessFailure sends any later 401/403 back to pairing. Playlists and channel lists are
 * drawn from LocalStore's cache first and then replaced with fresh server data. _settings is saved
 * as the user changes volume, playlist, channel or refresh interval. Player events arrive off the
 * UI thread and are passed through Ui, while blocking player calls are queued to the thread pool.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using CalraLia.Windows.Services;
using QRCoder;
using LvMedia = LibVLCSharp.Shared.Media;

namespace CalraLia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Label of the catch-all entry placed first in the category list; while it is selected
    /// ApplyFilter does not filter by group.
    /// </summary>
    private const string AllCategories = "Sve";

    private readonly ApiClient _api;
    private readonly string _installationId;
    private readonly Settings _settings;
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _player;
    /// <summary>
    /// Hides the on-screen overlay 3 seconds after the latest ShowOsd call.
    /// </summary>
    private readonly DispatcherTimer _osdTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Debounces search typing: each keystroke restarts it, so ApplyFilter runs once typing pauses
    /// for 200 ms.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Every 30 minutes it triggers BackgroundTickAsync, which checks for updates, checks account
    /// status and refreshes channels.
    /// </summary>
    private readonly DispatcherTimer _backgroundTimer = new() { Interval = TimeSpan.FromMinutes(30) };

    private string? _token;
    /// <summary>
    /// Belongs to the current pairing loop; starting a new pairing cancels the previous loop
    /// through it.
    /// </summary>
    private CancellationTokenSource? _pairingCts;
    /// <summary>
    /// Belongs to the current channel-list download, so switching playlist or mode cancels a
    /// download still running.
    /// </summary>
    private CancellationTokenSource? _listCts;
    private List<Playlist> _playlists = [];
    private Playlist? _playlist;
    private bool _moviesMode;
    private List<Channel> _channels = [];
    /// <summary>
    /// The filtered subset of _channels shown in ChannelList; StepChannel moves through this list,
    /// not the full one.
    /// </summary>
    private List<Channel> _visible = [];
    private Channel? _playing;
    private bool _fullscreen;
    private bool _panelOpen;
    /// <summary>
    /// Set after one reconnect attempt on a live stream's end, so a second end shows a message and
    /// is not retried forever.
    /// </summary>
    private bool _retriedEnd;
    /// <summary>
    /// Window state from before fullscreen, restored on exit.
    /// </summary>
    private WindowState _restoreState;
    /// <summary>
    /// Starts at MinValue, so the first background tick always counts as more than 24 hours since a
    /// check.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Newer release found by CheckForUpdateAsync and installed by OnUpdateClick.
    /// </summary>
    private AppRelease? _pendingRelease;
    /// <summary>
    /// Set while code itself changes ItemsSource or SelectedItem, so the selection handlers skip
    /// those changes and react only to the user.
    /// </summary>
    private bool _suppressSelection;

    /// <summary>
    /// Builds the services, configures the player and wires its events and the timers; the network
    /// work starts only after the window has loaded.
    /// </summary>
    public MainWindow(string[] args)
    {
        InitializeComponent();
        _api = new ApiClient(AppInfo.ApiBaseUrl(args));
        _installationId = LocalStore.InstallationId();
        _settings = LocalStore.LoadSettings();

        _libVlc = new LibVLC("--no-video-title-show", "--http-reconnect", "--quiet");
        _player = new MediaPlayer(_libVlc)
        {
            EnableHardwareDecoding = true,
            EnableKeyInput = false,
            EnableMouseInput = false,
            Volume = Math.Clamp(_settings.Volume, 0, 125),
        };
        // Once playback really starts, it clears the status text and resets the reconnect flag so
        // a later end may be retried again.
        _player.Playing += (_, _) => Ui(() =>
        {
            VideoStatus.Text = "";
            _retriedEnd = false;
            BlackenVideoHost();
        });
        _player.Buffering += (_, e) => Ui(() =>
        {
            // Progress is shown only while nothing is playing; for example a cache of 37.8 reads
            // as 37%, and 100 clears the text.
            if (!_player.IsPlaying)
                VideoStatus.Text = e.Cache < 100 ? $"Učitavanje… {(int)e.Cache}%" : "";
        });
        _player.EncounteredError += (_, _) => Ui(() =>
        {
            VideoStatus.Text = "Ovaj kanal se trenutno ne može pustiti.\nProvajder ga možda ne nudi ili format nije podržan.";
            // Stop is queued to the thread pool and not called inside the player's own event.
            ThreadPool.QueueUserWorkItem(_ => _player.Stop());
        });
        _player.EndReached += (_, _) => Ui(OnEndReached);
        _player.Vout += (_, _) => Ui(() => BlackenVideoHost());
        Video.Loaded += (_, _) =>
        {
            // The player can be attached only after the VideoView has loaded.
            Video.MediaPlayer = _player;
            Dispatcher.BeginInvoke(() => BlackenVideoHost(), DispatcherPriority.Loaded);
        };
        // A resize can bring up a new native child window, so its background is reset afterwards.
        VideoFrame.SizeChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => BlackenVideoHost(), DispatcherPriority.Background);

        _osdTimer.Tick += (_, _) =>
        {
            OsdBox.Visibility = Visibility.Collapsed;
            _osdTimer.Stop();
        };
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ApplyFilter(true);
        };
        _backgroundTimer.Tick += async (_, _) => await BackgroundTickAsync();

        // Maps the stored interval to its radio button; any value other than 6, 12 or 24 (for
        // example 8) selects Refresh0.
        RadioButton refreshChoice = _settings.AutoRefreshHours switch
        {
            6 => Refresh6,
            12 => Refresh12,
            24 => Refresh24,
            _ => Refresh0,
        };
        refreshChoice.IsChecked = true;
        SettingsInfo.Text = "Verzija " + AppInfo.VersionName;

        // Async work starts after Loaded so that the views it shows and focuses already exist.
        Loaded += async (_, _) => await StartAsync();
    }

    // --- Start and pairing ------------------------------------------------

    private async Task StartAsync()
    {
        // The update check is fire-and-forget so it does not hold up pairing or browsing.
        _token = LocalStore.Token;
        _backgroundTimer.Start();
        _ = CheckForUpdateAsync(true);
        if (_token is null)
            await StartPairingAsync();
        else
            await EnterBrowseAsync();
    }

    /// <summary>
    /// Shows exactly one of the three views and hides the loading text; the refresh button appears
    /// only while browsing.
    /// </summary>
    private void ShowView(FrameworkElement view)
    {
        LoadingText.Visibility = Visibility.Collapsed;
        foreach (FrameworkElement element in new FrameworkElement[] { PairingView, NoticeView, BrowseView })
            element.Visibility = ReferenceEquals(element, view) ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.Visibility = ReferenceEquals(view, BrowseView) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Leaves fullscreen and stops playback first so the notice is not hidden behind the video.
    /// </summary>
    private void ShowNotice(string title, string text)
    {
        if (_fullscreen) SetFullscreen(false);
        StopPlayback();
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        ShowView(NoticeView);
        NoticeRetry.Focus();
    }

    /// <summary>
    /// Requests a pairing code, shows it with its QR image and polls until a token arrives. Any
    /// earlier loop is cancelled first, so only one poll runs.
    /// </summary>
    private async Task StartPairingAsync(string? message = null)
    {
        _pairingCts?.Cancel();
        var cts = _pairingCts = new CancellationTokenSource();
        ShowView(PairingView);
        PairError.Text = message ?? "";
        PairCodeText.Text = "…";
        PairUrlText.Text = "";
        QrImage.Source = null;
        NewCodeButton.Focus();

        try
        {
            Pairing pairing = await _api.CreatePairingAsync(_installationId, cts.Token);
            // Marks the scanned link as coming from Windows; a URL with no query gets
            // "?d=windows", and one that already has a query gets "&d=windows".
            string scanUrl = pairing.PairUrl + (pairing.PairUrl.Contains('?') ? "&" : "?") + "d=windows";
            QrImage.Source = QrBitmap(scanUrl);
            PairCodeText.Text = pairing.Code;
            PairUrlText.Text = "Ili otvorite " + _api.BaseUri.Host + " i unesite broj uređaja.";
            // The device code is kept so later notices and settings can show it to the user.
            _settings.DeviceCode = pairing.Code;
            SaveSettings();

            // Polls every 2.5 seconds for up to 15 minutes, about 360 polls, then calls itself for
            // a fresh code unless cancelled.
            DateTime deadline = DateTime.UtcNow.AddMinutes(15);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2500, cts.Token);
                string? token = await _api.PollPairingAsync(pairing, cts.Token);
                if (token is not null)
                {
                    // The token is stored both on disk and in memory before entering browsing.
                    LocalStore.Token = _token = token;
                    await EnterBrowseAsync();
                    return;
                }
            }
            if (!cts.IsCancellationRequested)
                await StartPairingAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // An error raised after cancellation belongs to a pairing that has been replaced, so
            // it is not shown.
            if (cts.IsCancellationRequested) return;
            PairError.Text = ex.Message;
        }
    }

    /// <summary>
    /// Renders the text as a QR code PNG at ECC level M with 10 pixels per module and wraps it in a
    /// WPF image.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage QrBitmap(string text)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        byte[] png = new PngByteQRCode(data).GetGraphic(10);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the image read-only so it
        // can be shared.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void OnNewCodeClick(object sender, RoutedEventArgs e) => await StartPairingAsync();

    /// <summary>
    /// Turns known access errors into UI states and returns true when it did; callers show their
    /// own message only for false. 401/403 end the session and restart pairing, while 402 shows an
    /// expiry notice that includes the device code when one is known.
    /// </summary>
    private bool HandleAccessFailure(Exception ex)
    {
        if (ex is ApiFailure { StatusCode: 401 or 403 })
        {
            if (_fullscreen) SetFullscreen(false);
            StopPlayback();
            LocalStore.ClearSession();
            _token = null;
            _playlist = null;
            _playlists = [];
            _channels = [];
            // Not awaited, so the caller can return at once while the pairing loop runs.
            _ = StartPairingAsync("Pristup uklonjen. Povežite uređaj ponovo skeniranjem QR koda.");
            return true;
        }
        if (ex is ApiFailure { StatusCode: 402 })
        {
            string text = "Pristup ovom uređaju je istekao. Obratite se vlasniku za produženje" +
                (_settings.DeviceCode is { } code ? " i navedite broj uređaja " + code + "." : ".");
            ShowNotice("Probni period je istekao.", text);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Retry from the notice repeats the whole browse entry, including the status check.
    /// </summary>
    private async void OnNoticeRetryClick(object sender, RoutedEventArgs e) => await EnterBrowseAsync();

    // --- Browsing ---------------------------------------------------------

    private async Task EnterBrowseAsync()
    {
        // Without a token there is nothing to browse, so it falls back to pairing.
        if (_token is null)
        {
            await StartPairingAsync();
            return;
        }
        ShowView(BrowseView);
        BrowseMessage.Text = "";

        // Cached playlists are shown before the network calls, so the list appears at once and
        // stays there if the server is unreachable.
        List<Playlist>? cached = LocalStore.ReadPlaylists();
        if (cached is { Count: > 0 })
            SetPlaylists(cached);

        try
        {
            // The status check runs before the playlist request, so an expired or revoked device
            // is handled through HandleAccessFailure.
            await _api.CheckStatusAsync(_token);
            List<Playlist> playlists = await _api.PlaylistsAsync(_token);
            LocalStore.WritePlaylists(playlists);
            SetPlaylists(playlists);
            if (playlists.Count == 0)
                BrowseMessage.Text = "Još nema lista. Na telefonu otvorite "
                    + _api.BaseUri.Host
                    + (_settings.DeviceCode is { } code ? ", unesite broj uređaja " + code : "")
                    + " i dodajte svoju M3U ili Xtream listu, pa pritisnite Osvježi.";
        }
        catch (Exception ex)
        {
            // An ordinary error message is shown only when no cached playlists are on screen.
            if (!HandleAccessFailure(ex) && cached is not { Count: > 0 })
                BrowseMessage.Text = ex.Message;
        }
    }

    /// <summary>
    /// Replaces the playlist list only when its contents changed or the list box is empty, keeping
    /// the current selection when possible. The selection prefers the playlist in use, then the
    /// last saved id, then the first entry; a newly chosen playlist starts loading its channels.
    /// </summary>
    private void SetPlaylists(List<Playlist> playlists)
    {
        bool changed = !_playlists.SequenceEqual(playlists);
        _playlists = playlists;
        if (changed || PlaylistList.Items.Count == 0)
        {
            // Guards the programmatic selection so OnPlaylistSelected does not load the same
            // playlist a second time.
            _suppressSelection = true;
            PlaylistList.ItemsSource = playlists;
            Playlist? selected = playlists.FirstOrDefault(p => p.Id == (_playlist?.Id ?? _settings.LastPlaylistId))
                ?? playlists.FirstOrDefault();
            PlaylistList.SelectedItem = selected;
            _suppressSelection = false;
            if (selected is not null && selected.Id != _playlist?.Id)
                _ = SelectPlaylistAsync(selected);
            else if (selected is null)
            {
                _playlist = null;
                SetChannels([]);
            }
            // Focus goes to the channel list only when the user is not already in the playlist or
            // channel list.
            if (!PlaylistList.IsKeyboardFocusWithin && !ChannelList.IsKeyboardFocusWithin)
                Dispatcher.BeginInvoke(() => FocusList(ChannelList));
        }
    }

    /// <summary>
    /// Ignores programmatic changes and reselection of the playlist already active.
    /// </summary>
    private async void OnPlaylistSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || PlaylistList.SelectedItem is not Playlist playlist || playlist.Id == _playlist?.Id)
            return;
        await SelectPlaylistAsync(playlist);
    }

    /// <summary>
    /// A new playlist always starts in live mode, and the mode switch appears only for the "xtream"
    /// kind.
    /// </summary>
    private async Task SelectPlaylistAsync(Playlist playlist)
    {
        _playlist = playlist;
        _moviesMode = false;
        _settings.LastPlaylistId = playlist.Id;
        SaveSettings();
        ModeSwitch.Visibility = playlist.Kind == "xtream" ? Visibility.Visible : Visibility.Collapsed;
        UpdateModeButtons();
        await LoadChannelsAsync();
    }

    /// <summary>
    /// Both mode buttons go through SwitchModeAsync, which does nothing when the mode is already
    /// the requested one.
    /// </summary>
    private async void OnLiveClick(object sender, RoutedEventArgs e) => await SwitchModeAsync(false);
    private async void OnMoviesClick(object sender, RoutedEventArgs e) => await SwitchModeAsync(true);

    private async Task SwitchModeAsync(bool movies)
    {
        if (_moviesMode == movies) return;
        _moviesMode = movies;
        UpdateModeButtons();
        await LoadChannelsAsync();
    }

    /// <summary>
    /// The active mode's button gets the "Primary" style and the other gets the default Button
    /// style.
    /// </summary>
    private void UpdateModeButtons()
    {
        LiveButton.Style = (Style)FindResource(_moviesMode ? typeof(Button) : "Primary");
        MoviesButton.Style = (Style)FindResource(_moviesMode ? "Primary" : typeof(Button));
    }

    /// <summary>
    /// Loads channels or movies for the current playlist and mode, cache first. A fresh cache ends
    /// the work; a missing, stale or forced one triggers a download that cancels any earlier
    /// download. With silent, a background refresh neither shows the cached list nor clears or
    /// writes the browse message.
    /// </summary>
    private async Task LoadChannelsAsync(bool force = false, bool silent = false)
    {
        if (_playlist is not { } playlist || _token is not { } token)
            return;
        _listCts?.Cancel();
        var cts = _listCts = new CancellationTokenSource();
        // The mode is captured before any await, so the result is cached under the mode it was
        // requested for even if the user switches meanwhile.
        bool movies = _moviesMode;

        ChannelCache? cache = LocalStore.ReadChannels(playlist.Id, movies);
        if (cache is not null && !silent)
            SetChannels(cache.Channels);
        // Example: with a 6-hour interval, a cache saved 7 hours ago is stale; an interval of 0
        // means a cache is never stale.
        bool stale = cache is not null && _settings.AutoRefreshHours > 0
            && DateTimeOffset.UtcNow - cache.SavedAt > TimeSpan.FromHours(_settings.AutoRefreshHours);
        if (cache is not null && !force && !stale)
            return;

        // With no cache the list is emptied and a loading label shown, so the previous playlist's
        // channels do not stay visible.
        if (cache is null)
        {
            SetChannels([]);
            ChannelCount.Text = "UČITAVANJE LISTE…";
        }
        if (!silent) BrowseMessage.Text = "";
        try
        {
            List<Channel> channels = movies
                ? await _api.LoadMoviesAsync(playlist, token, cts.Token)
                : await _api.LoadChannelsAsync(playlist, token, cts.Token);
            if (cts.IsCancellationRequested) return;
            // The download is cached even if the user has moved on, but shown only if playlist and
            // mode still match.
            LocalStore.WriteChannels(playlist.Id, movies, channels);
            if (playlist.Id == _playlist?.Id && movies == _moviesMode)
                SetChannels(channels);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A cancelled load is dropped without a message, and access errors are left to
            // HandleAccessFailure.
            if (cts.IsCancellationRequested || HandleAccessFailure(ex)) return;
            if (!silent) BrowseMessage.Text = ex.Message;
            if (cache is null) ChannelCount.Text = "LISTA NIJE UČITANA";
        }
    }

    /// <summary>
    /// Installs a new channel list, rebuilds the categories in order of first appearance without
    /// duplicates, keeps the selected category if it still exists and refilters while keeping the
    /// selection.
    /// </summary>
    private void SetChannels(List<Channel> channels)
    {
        _channels = channels;
        var categories = new List<string> { AllCategories };
        var seen = new HashSet<string>();
        foreach (Channel channel in channels)
            if (seen.Add(channel.Group)) categories.Add(channel.Group);

        string? keep = CategoryList.SelectedItem as string;
        _suppressSelection = true;
        CategoryList.ItemsSource = categories;
        // A category missing from the new list falls back to the catch-all entry.
        CategoryList.SelectedItem = keep is not null && seen.Contains(keep) ? keep : AllCategories;
        _suppressSelection = false;

        ApplyFilter(true);

        // First time the app opens, continue where it was
        if (_playing is null && _settings.LastChannelUrl is { } last && !_moviesMode)
            if (channels.FirstOrDefault(c => c.Url == last) is { } match)
                Play(match);
    }

    /// <summary>
    /// A change made by the user refilters without keeping the previous channel selection.
    /// </summary>
    private void OnCategorySelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressSelection) ApplyFilter();
    }

    /// <summary>
    /// The hint shows only while the box is empty; restarting the timer delays the filter until
    /// typing pauses.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>
    /// Filters _channels by the selected category and by a case-insensitive name search, then
    /// updates the list and the count. With keepSelection, the selected channel, or else the
    /// playing one, stays selected if it is still visible.
    /// </summary>
    private void ApplyFilter(bool keepSelection = false)
    {
        string category = CategoryList.SelectedItem as string ?? AllCategories;
        string query = SearchBox.Text.Trim();
        IEnumerable<Channel> filtered = _channels;
        if (category != AllCategories)
            filtered = filtered.Where(c => c.Group == category);
        if (query.Length > 0)
            filtered = filtered.Where(c => c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        Channel? keep = keepSelection ? (ChannelList.SelectedItem as Channel ?? _playing) : null;
        _visible = filtered.ToList();
        ChannelList.ItemsSource = _visible;
        if (keep is not null && _visible.Contains(keep))
            ChannelList.SelectedItem = keep;
        // The count is blank when no channels are loaded at all, but "0" plus the noun when a
        // filter hides every entry.
        ChannelCount.Text = _channels.Count == 0 ? "" : $"{_visible.Count} {CountNoun(_visible.Count, _moviesMode)}";
    }

    /// <summary>
    /// Picks one of three plural forms from the last two digits: 21 gives form 0, 23 gives form 1,
    /// and 12 or 25 give form 2.
    /// </summary>
    private static string CountNoun(int n, bool movies)
    {
        int mod100 = n % 100, mod10 = n % 10;
        int form = mod100 is >= 11 and <= 14 ? 2 : mod10 == 1 ? 0 : mod10 is >= 2 and <= 4 ? 1 : 2;
        return movies ? new[] { "FILM", "FILMA", "FILMOVA" }[form] : new[] { "KANAL", "KANALA", "KANALA" }[form];
    }

    /// <summary>
    /// A double click plays the item only if it is not already playing, then always goes
    /// fullscreen.
    /// </summary>
    private void OnChannelDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemUnderMouse(e) is not { } channel) return;
        if (_playing != channel)
            Play(channel);
        SetFullscreen(true);
    }

    /// <summary>
    /// The preview handler sees the click before the list handles it; a single click on a channel
    /// other than the current one starts it.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (e.ClickCount == 1 && ItemUnderMouse(e) is { } channel && channel != _playing)
            Play(channel);
    }

    /// <summary>Channel under the mouse, ignoring clicks on scroll bars and empty space.</summary>
    private Channel? ItemUnderMouse(MouseEventArgs e)
    {
        // Walks up the visual tree from the clicked element until it reaches a ListBoxItem or the
        // root.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null and not ListBoxItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        // The owner check stops items in the playlist or category lists that happen to hold a
        // Channel from counting.
        return source is ListBoxItem { DataContext: Channel channel } item
            && ItemsControl.ItemsControlFromItemContainer(item) == ChannelList
            ? channel : null;
    }

    /// <summary>
    /// The toolbar button and F5 both go through RefreshAsync.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Reloads playlists and status first, then forces a channel download even if the cache is
    /// fresh.
    /// </summary>
    private async Task RefreshAsync()
    {
        await EnterBrowseAsync();
        await LoadChannelsAsync(force: true);
    }

    /// <summary>
    /// Runs on each 30-minute tick; status and refresh are skipped without a token or outside the
    /// browse view.
    /// </summary>
    private async Task BackgroundTickAsync()
    {
        if (DateTime.UtcNow - _lastUpdateCheck > TimeSpan.FromHours(24))
            _ = CheckForUpdateAsync(true);
        if (_token is null || BrowseView.Visibility != Visibility.Visible)
            return;
        try
        {
            await _api.CheckStatusAsync(_token);
        }
        catch (Exception ex)
        {
            // Access errors are handled; other errors only end this tick.
            HandleAccessFailure(ex);
            return;
        }
        if (_settings.AutoRefreshHours > 0)
            await LoadChannelsAsync(silent: true);
    }

    // --- Playback ---------------------------------------------------------

    private void Play(Channel channel)
    {
        // Playing a channel resets the reconnect flag and clears the programme guide until new
        // data arrives.
        _playing = channel;
        _retriedEnd = false;
        NowTitle.Text = channel.Name;
        NowGroup.Text = channel.Group;
        VideoStatus.Text = "Učitavanje…";
        EpgList.ItemsSource = null;
        // Only live channels are remembered for resuming at startup; movies are not.
        if (!_moviesMode)
        {
            _settings.LastChannelUrl = channel.Url;
            SaveSettings();
        }
        if (_fullscreen) ShowOsd(channel.Name);
        StartMedia(channel.Url);
        _ = LoadEpgAsync(channel);
    }

    /// <summary>
    /// Rejects URLs that are not absolute and starts the media on the thread pool with 1500 ms of
    /// network caching.
    /// </summary>
    private void StartMedia(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            VideoStatus.Text = "Adresa ovog kanala nije ispravna.";
            return;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            using var media = new LvMedia(_libVlc, uri);
            media.AddOption(":network-caching=1500");
            _player.Play(media);
        });
    }

    /// <summary>
    /// Clears the now-playing state on the UI thread at once and stops the player in the
    /// background.
    /// </summary>
    private void StopPlayback()
    {
        _playing = null;
        NowTitle.Text = "";
        NowGroup.Text = "";
        EpgList.ItemsSource = null;
        VideoStatus.Text = "";
        ThreadPool.QueueUserWorkItem(_ => _player.Stop());
    }

    /// <summary>
    /// An end with nothing selected is ignored. A live stream gets one reconnect; a second end, or
    /// any end in movie mode, only shows a message.
    /// </summary>
    private void OnEndReached()
    {
        if (_playing is null)
            return;
        if (!_moviesMode && !_retriedEnd)
        {
            _retriedEnd = true;
            VideoStatus.Text = "Ponovno povezivanje…";
            StartMedia(_playing.Url);
            return;
        }
        VideoStatus.Text = _moviesMode ? "Kraj." : "Prenos je prekinut.";
    }

    /// <summary>
    /// Only channels with a StreamId have a guide; a result is shown only if that channel is still
    /// playing when it arrives.
    /// </summary>
    private async Task LoadEpgAsync(Channel channel)
    {
        if (_playlist is not { } playlist || _token is not { } token || channel.StreamId is null)
            return;
        try
        {
            List<EpgProgram> programs = await _api.LoadEpgAsync(playlist, channel, token);
            if (_playing == channel)
                EpgList.ItemsSource = programs;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restarting the timer gives each new message a full three seconds on screen.
    /// </summary>
    private void ShowOsd(string text)
    {
        OsdText.Text = text;
        OsdBox.Visibility = Visibility.Visible;
        _osdTimer.Stop();
        _osdTimer.Start();
    }

    /// <summary>
    /// Volume steps of ±5 are clamped to 0–125 and saved; for example 122 + 5 gives 125.
    /// </summary>
    private void ChangeVolume(int delta)
    {
        int volume = Math.Clamp(_player.Volume + delta, 0, 125);
        _player.Volume = volume;
        _settings.Volume = volume;
        SaveSettings();
        ShowOsd($"Jačina zvuka {volume}%");
    }

    /// <summary>
    /// Moves through the visible list with wrap-around. With 5 visible channels and index 4, +1
    /// gives 0; with index 0, −1 gives 4; with nothing playing (index −1), +1 gives 0.
    /// </summary>
    private void StepChannel(int delta)
    {
        if (_visible.Count == 0) return;
        int index = _playing is null ? -1 : _visible.IndexOf(_playing);
        Channel next = _visible[((index + delta) % _visible.Count + _visible.Count) % _visible.Count];
        ChannelList.SelectedItem = next;
        ChannelList.ScrollIntoView(next);
        Play(next);
    }

    // --- Fullscreen and remote control ------------------------------------

    private void OnVideoMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles fullscreen only while a channel is set; a single click gives the
        // video frame keyboard focus.
        Activate();
        if (e.ClickCount == 2 && _playing is not null) SetFullscreen(!_fullscreen);
        else if (e.ClickCount != 2) VideoFrame.Focus();
    }

    /// <summary>
    /// Each wheel notch up or down changes volume by 5.
    /// </summary>
    private void OnVideoWheel(object sender, MouseWheelEventArgs e) => ChangeVolume(e.Delta > 0 ? 5 : -5);

    /// <summary>
    /// The lime border marks the focused video frame only in windowed mode.
    /// </summary>
    private void OnVideoFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        VideoFrame.BorderBrush = _fullscreen ? System.Windows.Media.Brushes.Transparent : (System.Windows.Media.Brush)FindResource("Lime");

    private void OnVideoBlur(object sender, KeyboardFocusChangedEventArgs e) =>
        VideoFrame.BorderBrush = System.Windows.Media.Brushes.Transparent;

    /// <summary>
    /// Switches between the windowed and the borderless maximized layout and closes the side panel
    /// in both directions.
    /// </summary>
    private void SetFullscreen(bool on)
    {
        if (on == _fullscreen) return;
        _fullscreen = on;
        _panelOpen = false;
        if (on)
        {
            _restoreState = WindowState;
            // Passing through Normal ensures the following Maximized is a real state change even
            // when the window was already maximized.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _restoreState;
        }
        ApplyLayout();
        if (on)
        {
            VideoFrame.Focus();
            if (_playing is not null) ShowOsd(_playing.Name);
        }
        else
            FocusList(ChannelList);
    }

    /// <summary>
    /// The side panel only matters in fullscreen; focus follows it into the channel list or back to
    /// the video.
    /// </summary>
    private void SetPanel(bool open)
    {
        _panelOpen = open;
        ApplyLayout();
        if (open) FocusList(ChannelList);
        else VideoFrame.Focus();
    }

    /// <summary>
    /// Category and channel columns show in windowed mode or when the fullscreen panel is open; for
    /// example fullscreen with the panel open hides the top bar and info pane but shows the 250 and
    /// 370 wide columns.
    /// </summary>
    private void ApplyLayout()
    {
        bool browsing = !_fullscreen || _panelOpen;
        TopBar.Visibility = _fullscreen ? Visibility.Collapsed : Visibility.Visible;
        CategoryColumn.Width = new GridLength(browsing ? 250 : 0);
        ChannelColumn.Width = new GridLength(browsing ? 370 : 0);
        CategoryPane.Visibility = ChannelPane.Visibility = browsing ? Visibility.Visible : Visibility.Collapsed;
        InfoPane.Visibility = _fullscreen ? Visibility.Collapsed : Visibility.Visible;
        VideoFrame.Margin = _fullscreen ? new Thickness(0) : new Thickness(16, 16, 16, 0);
        VideoFrame.BorderThickness = new Thickness(_fullscreen ? 0 : 2);
    }

    /// <summary>
    /// Handles all keyboard control of the browse view, as from a remote. Ctrl+F and F5 are checked
    /// before the search-box branch so they work while typing, and keys the code does not handle
    /// are left unhandled so the focused control still gets them.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (BrowseView.Visibility != Visibility.Visible) return;
        // For Alt combinations and F10, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool searching = SearchBox.IsKeyboardFocusWithin;

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && key == Key.F)
        {
            if (_fullscreen && !_panelOpen) SetPanel(true);
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
            return;
        }
        if (key == Key.F5)
        {
            _ = RefreshAsync();
            e.Handled = true;
            return;
        }
        // Inside the search box only Enter, Down and Escape are taken; every other key goes to the
        // text box.
        if (searching)
        {
            if (key is Key.Enter or Key.Down)
                FocusList(ChannelList);
            else if (key == Key.Escape)
            {
                if (SearchBox.Text.Length > 0) SearchBox.Clear();
                else FocusList(ChannelList);
            }
            else
                return;
            e.Handled = true;
            return;
        }

        switch (key)
        {
            // F toggles fullscreen only while something is playing.
            case Key.F when _playing is not null:
                SetFullscreen(!_fullscreen);
                break;
            case Key.Space or Key.MediaPlayPause:
                // Pause is queued to the thread pool, and only if the current media can pause.
                if (_player.CanPause) ThreadPool.QueueUserWorkItem(_ => _player.Pause());
                break;
            case Key.M:
                _player.Mute = !_player.Mute;
                ShowOsd(_player.Mute ? "Bez zvuka" : "Zvuk uključen");
                break;
            case Key.Add or Key.OemPlus:
                ChangeVolume(5);
                break;
            case Key.Subtract or Key.OemMinus:
                ChangeVolume(-5);
                break;
            // Back leaves the panel or fullscreen but is otherwise left unhandled; Escape in
            // windowed mode returns focus to the channel list.
            case Key.Escape or Key.Back or Key.BrowserBack:
                if (_fullscreen && _panelOpen) SetPanel(false);
                else if (_fullscreen) SetFullscreen(false);
                else if (key != Key.Back) FocusList(ChannelList);
                else return;
                break;
            // The when clause covers both keys, so outside plain fullscreen PageUp and PageDown
            // fall to the default branch and, being unhandled, reach the list's own paging.
            case Key.PageUp or Key.MediaPreviousTrack when _fullscreen && !_panelOpen:
                StepChannel(-1);
                break;
            case Key.PageDown or Key.MediaNextTrack when _fullscreen && !_panelOpen:
                StepChannel(1);
                break;
            default:
                // Plain fullscreen uses FullscreenKey; windowed mode and the open panel use
                // BrowseKey.
                if (_fullscreen && !_panelOpen ? !FullscreenKey(key) : !BrowseKey(key))
                    return;
                break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// In plain fullscreen, Up and Down change channel, Enter opens the panel, and Left and Right
    /// seek only seekable media.
    /// </summary>
    private bool FullscreenKey(Key key)
    {
        switch (key)
        {
            case Key.Up:
                StepChannel(-1);
                return true;
            case Key.Down:
                StepChannel(1);
                return true;
            case Key.Enter:
                SetPanel(true);
                return true;
            case Key.Left or Key.Right when _player.IsSeekable:
                // Example: at 4000 ms a Left press gives −6000, and Math.Max sets the time to 0.
                long ms = _player.Time + (key == Key.Right ? 10_000 : -10_000);
                ThreadPool.QueueUserWorkItem(_ => _player.Time = Math.Max(0, ms));
                ShowOsd(key == Key.Right ? "+10 s" : "−10 s");
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Moves focus between the panes by arrow keys based on which pane holds focus, and handles
    /// Enter. It returns false for keys it leaves alone.
    /// </summary>
    private bool BrowseKey(Key key)
    {
        bool left = PlaylistList.IsKeyboardFocusWithin || ModeSwitch.IsKeyboardFocusWithin;
        bool category = CategoryList.IsKeyboardFocusWithin;
        bool channel = ChannelList.IsKeyboardFocusWithin;
        bool screen = VideoFrame.IsKeyboardFocused;

        switch (key)
        {
            case Key.Right when left || category:
                FocusList(ChannelList);
                return true;
            case Key.Right when channel:
                if (_fullscreen) SetPanel(false);
                else VideoFrame.Focus();
                return true;
            case Key.Left when channel:
                FocusList(CategoryList);
                return true;
            case Key.Left when screen:
                FocusList(ChannelList);
                return true;
            // Up leaves the category list only from its first entry or with nothing selected.
            case Key.Up when category && CategoryList.SelectedIndex <= 0:
                FocusList(PlaylistList);
                return true;
            // Down leaves the playlist list only from its last entry.
            case Key.Down when left && PlaylistList.SelectedIndex >= PlaylistList.Items.Count - 1:
                FocusList(CategoryList);
                return true;
            case Key.Enter:
                if (channel && ChannelList.SelectedItem is Channel selected)
                {
                    // Enter on the channel already playing brings up its video: it closes the
                    // panel in fullscreen, otherwise it enters fullscreen.
                    if (selected == _playing)
                    {
                        if (_fullscreen) SetPanel(false);
                        else SetFullscreen(true);
                    }
                    else
                        Play(selected);
                    return true;
                }
                if (category || left)
                {
                    FocusList(ChannelList);
                    return true;
                }
                if (screen && _playing is not null)
                {
                    SetFullscreen(true);
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>
    /// Focuses the selected item's container rather than the list itself, so arrow keys move from
    /// that item; an empty list just takes focus.
    /// </summary>
    private static void FocusList(ListBox list)
    {
        if (list.Items.Count == 0)
        {
            list.Focus();
            return;
        }
        if (list.SelectedIndex < 0) list.SelectedIndex = 0;
        list.ScrollIntoView(list.SelectedItem);
        // UpdateLayout creates the container for the item scrolled into view so that
        // ContainerFromIndex can find it.
        list.UpdateLayout();
        if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem item)
            item.Focus();
        else
            list.Focus();
    }

    // --- Settings and update ----------------------------------------------

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // The device code line is added only once pairing has produced a code.
        SettingsInfo.Text = "Verzija " + AppInfo.VersionName
            + (_settings.DeviceCode is { } code ? "\nBroj uređaja: " + code : "");
        SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
    }

    /// <summary>
    /// The interval is read from the radio button's Tag; a Tag that does not parse leaves the
    /// setting unchanged.
    /// </summary>
    private void OnRefreshIntervalChecked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton radio && radio.Tag is string text && int.TryParse(text, out int hours))
        {
            _settings.AutoRefreshHours = hours;
            SaveSettings();
        }
    }

    /// <summary>
    /// After the user confirms, it ends the session like a revoked device and clears the playlist
    /// list before pairing again.
    /// </summary>
    private async void OnUnpairClick(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        if (MessageBox.Show(this, "Odjaviti ovaj računar? Liste se brišu sa računara i treba ga ponovo povezati QR kodom.",
            "CALRALIA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        StopPlayback();
        LocalStore.ClearSession();
        _token = null;
        _playlist = null;
        _playlists = [];
        SetChannels([]);
        PlaylistList.ItemsSource = null;
        await StartPairingAsync();
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        SettingsInfo.Text = "Provjeravam…";
        await CheckForUpdateAsync(false);
    }

    /// <summary>
    /// Records the time of the check before the request, so a failed check also waits another 24
    /// hours in BackgroundTickAsync. In silent mode only the update button changes.
    /// </summary>
    private async Task CheckForUpdateAsync(bool silent)
    {
        _lastUpdateCheck = DateTime.UtcNow;
        try
        {
            AppRelease? release = await _api.LatestReleaseAsync();
            // Only a strictly greater version counts as an update.
            if (release is not null && release.Version > AppInfo.Version)
            {
                _pendingRelease = release;
                UpdateButton.Content = "Ažuriraj na " + release.VersionName;
                UpdateButton.Visibility = Visibility.Visible;
                if (!silent)
                    SettingsInfo.Text = "Dostupna je verzija " + release.VersionName + ".";
            }
            else if (!silent)
                SettingsInfo.Text = "Verzija " + AppInfo.VersionName + " je najnovija.";
        }
        catch (Exception ex)
        {
            if (!silent) SettingsInfo.Text = ex.Message;
        }
    }

    /// <summary>
    /// Downloads the pending release with progress shown on the button, starts it with the
    /// installer switches and closes the window. On failure the button is restored and the error
    /// shown.
    /// </summary>
    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        AppRelease? release = _pendingRelease;
        if (release is null)
            return;
        if (MessageBox.Show(this, "Preuzeti i instalirati CALRALIA " + release.VersionName +
            "? Aplikacija će se zatvoriti i ponovo otvoriti.",
            "CALRALIA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        UpdateButton.IsEnabled = false;
        try
        {
            // Progress arrives as a fraction; 0.456 shows as 45%.
            var progress = new Progress<double>(p => UpdateButton.Content = "Preuzimanje " + (int)(p * 100) + "%");
            string path = await _api.DownloadReleaseAsync(release, progress);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,
                "/SILENT /SP- /NOCANCEL") { UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "Ažuriraj na " + release.VersionName;
            MessageBox.Show(this, ex.Message, "CALRALIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Helpers ----------------------------------------------------------

    /// <summary>
    /// LibVLC renders into a plain Win32 child window that draws a white background while
    /// paused or loading. The window exposes no API for that, so once it exists its class
    /// background brush is replaced with black; it is recreated per track, hence these
    /// retries whenever an instance turns up.
    /// </summary>
    private void BlackenVideoHost(int attempt = 0)
    {
        // Until the player host exists and has a handle, it retries at Background priority up to
        // 40 more times, then stops.
        if (Video.Template?.FindName("PART_PlayerHost", Video) is not System.Windows.Interop.HwndHost host
            || host.Handle == IntPtr.Zero)
        {
            if (attempt < 40)
                Dispatcher.BeginInvoke(() => BlackenVideoHost(attempt + 1), DispatcherPriority.Background);
            return;
        }
        // The stock brush is shared by the system, so it is not freed here.
        nint black = NativeMethods.GetStockObject(NativeMethods.BlackBrush);
        NativeMethods.EnumChildWindows(host.Handle, (child, _) =>
        {
            // The brush is set on the window class, so every window of that class gets it; erasing
            // the rectangle repaints at once with the new brush.
            NativeMethods.SetClassLongPtr(child, NativeMethods.GclpHbrBackground, black);
            NativeMethods.InvalidateRect(child, IntPtr.Zero, true);
            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// A failed settings write is ignored so it does not interrupt playback or navigation.
    /// </summary>
    private void SaveSettings()
    {
        try { LocalStore.SaveSettings(_settings); } catch (IOException) { }
    }

    /// <summary>
    /// LibVLC raises its events off the UI thread, so handlers queue their work to the dispatcher.
    /// </summary>
    private void Ui(Action action) => Dispatcher.BeginInvoke(action);

    /// <summary>
    /// Cancels the pairing and list loops, stops the player on this thread and disposes the player
    /// before the LibVLC instance it was created from.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _pairingCts?.Cancel();
        _listCts?.Cancel();
        _player.Stop();
        _player.Dispose();
        _libVlc.Dispose();
    }

    /// <summary>
    /// Win32 interop for the video background: GclpHbrBackground is the class-background index for
    /// SetClassLongPtr and BlackBrush the stock-object index for GetStockObject.
    /// </summary>
    private static class NativeMethods
    {
        public const int GclpHbrBackground = -10;
        public const int BlackBrush = 4;
        public delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("gdi32.dll")] public static extern IntPtr GetStockObject(int index);
        [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")] public static extern IntPtr SetClassLongPtr(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
    }
}
