/*
 * Runs the TV screen, which has two tabs: the saved channel list from app settings and an IPTV
 * catalog built from the playlist that IptvService loads. Both tabs feed one embedded LibVLC
 * player. A saved-channel click, a catalog card click, a remote request, a scheduled block and the
 * quick controls each stop the player, update the status panels and start a Media from a stream
 * URL, and _currentIptvUrl keeps the URL requested last. VLC callbacks and AppState notifications
 * are posted to the dispatcher before any control is touched. Catalog rows are built in code as
 * horizontally scrolling card lists. Fullscreen uses a second player instance while the embedded
 * one is stopped.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Serilog;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Views.RemoteControl;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace StreamBoss.Views.StreamBossTV;

public partial class StreamBossTVView : UserControl
{
    /// <summary>
    /// CardWidth plus CardGap is the horizontal pitch of one card: 94 + 8 = 102 px. Each chevron
    /// click scrolls three pitches, 306 px.
    /// </summary>
    private const double CardWidth = 94;
    private const double CardGap = 8;

    /// <summary>
    /// Eight accent colours for card icons. CardColor picks one from a hash of the card title.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(124, 58, 237),
        Color.FromRgb(239, 68, 68),
        Color.FromRgb(34, 197, 94),
        Color.FromRgb(249, 115, 22),
        Color.FromRgb(59, 130, 246),
        Color.FromRgb(236, 72, 153),
        Color.FromRgb(34, 211, 238),
        Color.FromRgb(245, 158, 11)
    };

    /// <summary>
    /// Matches, at the very start of a title, an uppercase tag of one to eight characters, then "|"
    /// or ":", then an optional number-and-bullet part. Example: "CO | 12 • News" matches "CO | 12
    /// • ", and StripPrefix returns "News". A title that starts in lowercase or has a longer tag is
    /// left unchanged.
    /// </summary>
    private static readonly Regex _prefixStripRx =
        new(@"^[A-Z][A-Z0-9]{0,7}\s*[\|:]\s*(\d+\s*[•·\-]\s*)?", RegexOptions.Compiled);

    /// <summary>
    /// Backing list for the saved-channel tab. LoadChannels, ToggleMyChannel and
    /// BtnSaveChannel_Click point it at the settings list itself, so prev/next and remote indices
    /// follow the saved order.
    /// </summary>
    private List<LiveChannel> _allChannels = new();
    private LiveChannel? _selectedChannel;
    /// <summary>
    /// Static, so every instance of this view shares one remote control window.
    /// </summary>
    private static Window? _remoteWindow;
    /// <summary>
    /// Position of the selected channel in _allChannels. The prev and next quick controls wrap
    /// around it.
    /// </summary>
    private int _channelIndex = 0;
    /// <summary>
    /// Holds "MIS_CANALES" or "IPTV". Search filtering and remote channel requests branch on it.
    /// </summary>
    private string _activeTab = "MIS_CANALES";

    /// <summary>
    /// Set on the first attempt to load the IPTV playlist. This makes the catalog load lazily, only
    /// when the IPTV tab is first opened.
    /// </summary>
    private bool _iptvStarted;
    /// <summary>
    /// URL sent to the embedded player most recently, from any source. Copy, fullscreen, the play
    /// control and schedule resume all read it.
    /// </summary>
    private string? _currentIptvUrl;
    private LibVLC _libVlc;
    private MediaPlayer _mediaPlayer;
    /// <summary>
    /// URL saved when a scheduled block starts. It is replayed when the block ends and then
    /// cleared.
    /// </summary>
    private string? _preScheduleUrl;
    /// <summary>
    /// Checked by the fullscreen window's Closed handler, so it does not restart an embedded player
    /// that Unloaded has already disposed.
    /// </summary>
    private bool _viewUnloaded;
    /// <summary>
    /// Non-null while a fullscreen window is open. A second fullscreen request only activates that
    /// window.
    /// </summary>
    private Window? _fullscreenWin;
    /// <summary>
    /// Connection watchdog started by PlayIptvEntry. The playing, ended and error handlers and
    /// Unloaded each stop it.
    /// </summary>
    private DispatcherTimer? _iptvConnectTimeout;
    /// <summary>
    /// Flat search source built from channels, sports, movies and music. Series are not in it, so
    /// the search box never returns series.
    /// </summary>
    private List<M3UEntry> _allIptvFlat = new();

    public StreamBossTVView()
    {
        InitializeComponent();

        // One LibVLC instance per view. The options hide the title overlay, set 800 ms network
        // caching, zero the clock jitter and synchro settings, and let HTTP streams reconnect.
        _libVlc = new LibVLC("--no-video-title-show", "--network-caching=800",
            "--clock-jitter=0", "--clock-synchro=0", "--http-reconnect");
        // The starting volume of 85 is the same value RefreshVolDisplay uses before a player
        // exists.
        _mediaPlayer = new MediaPlayer(_libVlc) { Volume = 85 };
        IptvPlayer.MediaPlayer = _mediaPlayer;
        // LibVLC raises these events on its own threads, so each one is posted to the UI
        // dispatcher before it touches a control.
        _mediaPlayer.Playing          += (_, _) => Dispatcher.InvokeAsync(OnVlcPlaying);
        _mediaPlayer.EndReached       += (_, _) => Dispatcher.InvokeAsync(OnVlcEnded);
        _mediaPlayer.EncounteredError += (_, _) => Dispatcher.InvokeAsync(ShowPlayerError);

        // These static AppState events hold a reference to this view until Unloaded removes the
        // handlers.
        StreamBoss.Services.AppState.StatsRefreshed += OnStatsRefreshed;
        AppState.RemoteChannelRequested  += OnRemoteChannelRequested;
        AppState.ScheduleTvActiveChanged += OnScheduleTvActiveChanged;
        AppState.TvCommercialChanged     += OnTvCommercialChanged;
        AppState.IsTvScreenActive = true;

        // Teardown order: the watchdog and all subscriptions go first so no new callbacks arrive.
        // Then the player is stopped and disposed before the LibVLC instance that created it.
        Unloaded += (_, _) =>
        {
            _viewUnloaded = true;
            _iptvConnectTimeout?.Stop();
            AppState.StatsRefreshed          -= OnStatsRefreshed;
            AppState.RemoteChannelRequested  -= OnRemoteChannelRequested;
            AppState.ScheduleTvActiveChanged -= OnScheduleTvActiveChanged;
            AppState.TvCommercialChanged     -= OnTvCommercialChanged;
            AppState.IsTvScreenActive = false;
            // Also removed here in case the view unloads while a playlist load is still pending.
            IptvService.Instance.LoadCompleted -= OnIptvLoaded;
            _mediaPlayer.Stop();
            _mediaPlayer.Dispose();
            _libVlc.Dispose();
        };

        // The saved channels are shown at construction. The IPTV catalog waits until its tab is
        // opened.
        LoadChannels();
        RefreshVolDisplay();
    }

    // ─── Player events ────────────────────────────────────────────────────────

    private void OnVlcPlaying()
    {
        // Runs once VLC reports Playing. Stopping the watchdog keeps a slow but successful start
        // from being shown as an error, and the video surface replaces the selection panel.
        _iptvConnectTimeout?.Stop();
        IptvPlayer.Visibility    = Visibility.Visible;
        PanelSelected.Visibility = Visibility.Collapsed;
        TxtInfoMeta.Text    = "Reproduciendo";
        TxtCurrentMeta.Text = "En vivo";
        TxtLiveStatus.Text  = "● Reproduciendo";
        TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
        // Re-enabled here because PlayIptvEntry disables the toggle while a stream connects.
        BtnToggleLive.IsEnabled = true;
    }

    private void OnVlcEnded()
    {
        // The stream ended, so the watchdog is stopped in case it would later flip the status to
        // an error. Video is hidden and the selection panel comes back with a stopped status.
        _iptvConnectTimeout?.Stop();
        IptvPlayer.Visibility    = Visibility.Collapsed;
        PanelSelected.Visibility = Visibility.Visible;
        TxtInfoMeta.Text   = "Stream terminado";
        TxtLiveStatus.Text = "Detenido";
        TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
    }

    // ─── Tab switching ────────────────────────────────────────────────────────

    private void TabBtn_Click(object sender, RoutedEventArgs e)
    {
        // Tab buttons carry the tab id in Tag. Any other sender is ignored.
        if (sender is not Button btn || btn.Tag is not string tab) return;
        SetTab(tab);
    }

    private void SetTab(string tab)
    {
        // Any string other than "IPTV" gets the saved-channel layout, though _activeTab keeps the
        // raw value that search and remote requests compare against.
        _activeTab = tab;
        var isIptv = tab == "IPTV";

        // Button styles come from application resources: the active tab gets "BtnPrimary" and the
        // other "BtnGhost".
        BtnTabMisCanales.Style = !isIptv
            ? (Style)Application.Current.TryFindResource("BtnPrimary")!
            : (Style)Application.Current.TryFindResource("BtnGhost")!;
        BtnTabIPTV.Style = isIptv
            ? (Style)Application.Current.TryFindResource("BtnPrimary")!
            : (Style)Application.Current.TryFindResource("BtnGhost")!;

        PanelMisCanales.Visibility = isIptv ? Visibility.Collapsed : Visibility.Visible;
        PanelIPTV.Visibility       = isIptv ? Visibility.Visible : Visibility.Collapsed;

        // Adding a channel only makes sense on the saved-channel tab, so the top button is hidden
        // on IPTV.
        BtnAddCanalTop.Visibility = isIptv ? Visibility.Collapsed : Visibility.Visible;

        // Only the first visit to the IPTV tab starts a load. Later visits keep the catalog
        // already built.
        if (isIptv && !_iptvStarted)
            StartIptvLoad();
    }

    // ─── App state events ─────────────────────────────────────────────────────

    private void OnRemoteChannelRequested(int index)
    {
        // Remote requests are handled on the UI thread. Indices outside the list are dropped. The
        // view switches to the saved-channel tab so the selected channel is visible.
        Dispatcher.InvokeAsync(() =>
        {
            if (index < 0 || index >= _allChannels.Count) return;
            if (_activeTab == "IPTV") SetTab("MIS_CANALES");
            SelectChannel(_allChannels[index]);
        });
    }

    /// <summary>
    /// A scheduled block takes over the player while it is active. Active with a URL plays the
    /// block's stream; active without a URL only pauses. When the block ends, the saved URL is
    /// replayed, or the player stays stopped if nothing was saved.
    /// </summary>
    private void OnScheduleTvActiveChanged(bool active, string contentUrl)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (active)
            {
                // Saved before _currentIptvUrl is replaced, so the end of the block can resume the
                // earlier stream.
                _preScheduleUrl = _currentIptvUrl;
                if (!string.IsNullOrWhiteSpace(contentUrl))
                {
                    _mediaPlayer.Stop();
                    _currentIptvUrl = contentUrl;
                    PanelIdle.Visibility     = Visibility.Collapsed;
                    PanelSelected.Visibility = Visibility.Collapsed;
                    TxtSelectedName.Text   = "Programado";
                    TxtSelectedUrl.Text    = contentUrl;
                    TxtInfoTitle.Text      = "Bloque programado";
                    TxtCurrentProgram.Text = "Bloque programado";
                    TxtCurrentMeta.Text    = "Conectando (programado)...";
                    TxtLiveStatus.Text     = "● Programado";
                    TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                    BtnOpenExternal.IsEnabled = true;
                    try
                    {
                        // A relative or malformed URL makes the Uri constructor throw, and the
                        // catch shows the error state instead of playing.
                        using var media = new Media(_libVlc, new Uri(contentUrl, UriKind.Absolute));
                        _mediaPlayer.Play(media);
                    }
                    catch
                    {
                        ShowPlayerError();
                    }
                    // Returns so the no-URL pause branch below does not run.
                    return;
                }

                // No content URL: playback stops and the idle or selection panel is shown,
                // whichever matches whether a channel is selected.
                _mediaPlayer.Stop();
                IptvPlayer.Visibility    = Visibility.Collapsed;
                PanelSelected.Visibility = _selectedChannel != null ? Visibility.Visible : Visibility.Collapsed;
                PanelIdle.Visibility     = _selectedChannel == null ? Visibility.Visible : Visibility.Collapsed;
                TxtCurrentMeta.Text = "Pausado por programación";
                TxtLiveStatus.Text  = "Pausado por prog.";
                TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                return;
            }

            // The block ended. Resume the saved stream if one was playing before it started.
            if (!string.IsNullOrWhiteSpace(_preScheduleUrl))
            {
                var resumeUrl = _preScheduleUrl;
                _currentIptvUrl = resumeUrl;
                PanelSelected.Visibility = Visibility.Visible;
                PanelIdle.Visibility     = Visibility.Collapsed;
                TxtCurrentMeta.Text = "Reanudando...";
                TxtLiveStatus.Text  = "● Reproduciendo";
                TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                try
                {
                    using var media = new Media(_libVlc, new Uri(resumeUrl, UriKind.Absolute));
                    _mediaPlayer.Play(media);
                }
                catch
                {
                    ShowPlayerError();
                }
            }
            else
            {
                _mediaPlayer.Stop();
                IptvPlayer.Visibility    = Visibility.Collapsed;
                PanelSelected.Visibility = _selectedChannel != null ? Visibility.Visible : Visibility.Collapsed;
                PanelIdle.Visibility     = _selectedChannel == null ? Visibility.Visible : Visibility.Collapsed;
            }
            // Cleared on both paths, so a later end notification without a new start cannot replay
            // an old URL.
            _preScheduleUrl = null;
        });
    }

    private void OnTvCommercialChanged(string name, bool playing)
    {
        // Both commercial overlays show the same name and are shown or hidden together.
        Dispatcher.InvokeAsync(() =>
        {
            if (playing)
            {
                PanelCommercialBreak.Visibility = Visibility.Visible;
                TxtCommercialBreakName.Text     = name;
                PanelTVComercial.Visibility     = Visibility.Visible;
                TxtTVComercialName.Text         = name;
                return;
            }
            PanelCommercialBreak.Visibility = Visibility.Collapsed;
            PanelTVComercial.Visibility     = Visibility.Collapsed;
        });
    }

    // ─── IPTV catalog ─────────────────────────────────────────────────────────

    private void StartIptvLoad()
    {
        // Set before any check, so StartIptvLoad runs at most once per view, even when the
        // playlist file is missing.
        _iptvStarted = true;
        // IptvService is a shared instance. If an earlier load already parsed the playlist, the
        // catalog is built right away.
        if (IptvService.Instance.IsLoaded)
        {
            BuildIptvCatalog();
            return;
        }

        IptvLoading.Visibility = Visibility.Visible;
        IptvCatalog.Visibility = Visibility.Collapsed;

        var path = IptvService.DefaultPlaylistPath;
        // When the file is missing, the loading panel stays up and shows the expected path instead
        // of the catalog.
        if (!File.Exists(path))
        {
            TxtIptvLoadStatus.Text = $"Archivo no encontrado: {Path.GetFileName(path)}\n" + $"Esperado en: {path}";
            return;
        }

        TxtIptvLoadStatus.Text = "Procesando playlist de 145,000+ entradas…";
        // Subscribed before LoadAsync starts, so a quick completion is not missed.
        IptvService.Instance.LoadCompleted += OnIptvLoaded;
        IptvService.Instance.LoadAsync(path);
    }

    private void OnIptvLoaded()
    {
        // One-shot handler: it removes itself, then posts the build to the UI thread because
        // completion may come from another thread.
        IptvService.Instance.LoadCompleted -= OnIptvLoaded;
        Dispatcher.InvokeAsync(BuildIptvCatalog);
    }

    /// <summary>
    /// Maps a title to a palette slot by its hash modulo 8. Equal titles get the same colour within
    /// a run, and different titles spread across the eight colours.
    /// </summary>
    private static Color CardColor(string title) =>
        Palette[Math.Abs(title.GetHashCode()) % Palette.Length];

    private void BuildIptvCatalog()
    {
        // Clears and rebuilds every row from IptvService, so clearing a search also comes through
        // here to restore the full catalog. A row is added only when it has entries.
        IptvLoading.Visibility = Visibility.Collapsed;
        IptvCatalog.Visibility = Visibility.Visible;
        IptvCatalogPanel.Children.Clear();

        var svc = IptvService.Instance;

        // The Colombia row mixes channels and sports whose group is in ColombiaGroups, sorted by
        // title.
        var colombia = svc.Channels.Where(c => IptvService.ColombiaGroups.Contains(c.Group))
            .Concat(svc.Sports.Where(s => IptvService.ColombiaGroups.Contains(s.Group)))
            .OrderBy(c => c.Title).ToList();

        // Latin American groups without the Colombian ones, so Colombian channels are not repeated
        // in this row.
        var latam = svc.Channels
            .Where(c => IptvService.LatamGroups.Contains(c.Group) && !IptvService.ColombiaGroups.Contains(c.Group))
            .OrderBy(c => c.Group).ThenBy(c => c.Title).ToList();

        var northAmerica = svc.Channels
            .Where(c => c.Group is "US" or "USA" or "CA" or "CAN")
            .OrderBy(c => c.Title).ToList();

        var iberia = svc.Channels
            .Where(c => c.Group is "ES" or "ESP" or "PT" or "BR" or "BRA")
            .OrderBy(c => c.Group).ThenBy(c => c.Title).ToList();

        // Premium takes every channel whose group is in none of these lists: Latin American, North
        // American, Iberian, or the six European codes.
        var premium = svc.Channels
            .Where(c => !IptvService.LatamGroups.Contains(c.Group)
                     && c.Group is not ("US" or "USA" or "CA" or "CAN")
                     && c.Group is not ("ES" or "ESP" or "PT" or "BR" or "BRA")
                     && c.Group is not ("UK" or "IT" or "FR" or "DE" or "RU" or "TR"))
            .OrderBy(c => c.Group).ThenBy(c => c.Title).ToList();

        var international = svc.Channels
            .Where(c => c.Group is "UK" or "IT" or "FR" or "DE" or "RU" or "TR" or "R")
            .OrderBy(c => c.Group).ThenBy(c => c.Title).ToList();

        // Colombian sports already appear in the Colombia row, so every keyword row leaves them
        // out.
        var sportsCo   = new HashSet<M3UEntry>(svc.Sports.Where(s => IptvService.ColombiaGroups.Contains(s.Group)));
        // Each keyword row is its own substring test. A title that matches several sets, such as
        // one containing both "NBA" and "F1", appears in every matching row.
        var football   = svc.Sports.Where(s => !sportsCo.Contains(s) && IsFootball(s.Title)).ToList();
        var basketball = svc.Sports.Where(s => !sportsCo.Contains(s) && IsBasketball(s.Title)).ToList();
        var baseball   = svc.Sports.Where(s => !sportsCo.Contains(s) && IsBaseball(s.Title)).ToList();
        var motorsport = svc.Sports.Where(s => !sportsCo.Contains(s) && IsMotorsport(s.Title)).ToList();

        // Any sport not placed in a keyword row or the Colombia row ends up in the "Otros
        // Deportes" row.
        var sportsShown = new HashSet<M3UEntry>(
            football.Concat(basketball).Concat(baseball).Concat(motorsport).Concat(sportsCo));
        var otherSports = svc.Sports.Where(s => !sportsShown.Contains(s)).ToList();

        // The header total adds the sizes of all five collections. Series add one per SeriesGroup,
        // not one per episode.
        int total = svc.Channels.Count + svc.Movies.Count + svc.Sports.Count + svc.Series.Count + svc.Music.Count;
        TxtIptvCount.Text = $"{total:N0} títulos";

        if (colombia.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("CO  Colombia", "#FFD700", colombia, true));
        if (latam.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("LA  Latinoamérica", "#22C55E", latam, true));
        if (northAmerica.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("US  USA / Canadá", "#3B82F6", northAmerica, true));
        if (iberia.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("ES  España · Portugal · Brasil", "#F97316", iberia, true));
        if (international.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("EU  Internacional", "#EC4899", international, true));
        if (premium.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("★  Canales Premium", "#A78BFA", premium, true));
        if (football.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("⚽  Fútbol", "#22C55E", football, true));
        if (basketball.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("BB  NBA / Basketball", "#F97316", basketball, true));
        if (baseball.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("BS  MLB / Béisbol", "#EF4444", baseball, true));
        if (motorsport.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("F1  Fórmula 1 · Motorsport", "#F59E0B", motorsport, true));
        if (otherSports.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("TR  Otros Deportes", "#22D3EE", otherSports, true));
        // Movies are the only row built with movie cards (isChannel false). These show a year
        // instead of a group pill and have no favourite star.
        if (svc.Movies.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("▣  Películas", "#F97316", svc.Movies, false));
        if (svc.Series.Count > 0)
            IptvCatalogPanel.Children.Add(BuildSeriesRow("◈  Series", "#7C3AED", svc.Series));
        if (svc.Music.Count > 0)
            IptvCatalogPanel.Children.Add(BuildEntryRow("♪  Música / Karaoke", "#A78BFA", svc.Music, true));

        // Refreshed on every rebuild so search always reads the current service data.
        _allIptvFlat = svc.Channels.Concat(svc.Sports).Concat(svc.Movies).Concat(svc.Music).ToList();
    }

    /// <summary>
    /// Case-insensitive substring tests. A short key such as "COPA" matches anywhere inside a
    /// longer title.
    /// </summary>
    private static bool IsFootball(string t) =>
        t.Contains("FUTBOL", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("SOCCER", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("FIFA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("COPA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("CHAMPIONS", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("PREMIER", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("LA LIGA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("WIN+", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("WIN SPORT", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("BUNDESLIGA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("SERIE A", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("LIGUE 1", StringComparison.OrdinalIgnoreCase);

    private static bool IsBasketball(string t) =>
        t.Contains("NBA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("BASKET", StringComparison.OrdinalIgnoreCase);

    private static bool IsBaseball(string t) =>
        t.Contains("MLB", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("BEISBOL", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("BÉISBOL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "F1" is a plain substring test, so any title containing those two characters is treated as
    /// motorsport.
    /// </summary>
    private static bool IsMotorsport(string t) =>
        t.Contains("F1", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("FORMULA", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("NASCAR", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("INDYCAR", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("MOTO GP", StringComparison.OrdinalIgnoreCase) ||
        t.Contains("MOTOGP", StringComparison.OrdinalIgnoreCase);

    private StackPanel BuildEntryRow(string header, string hexColor, List<M3UEntry> items, bool isChannel)
    {
        // Fills one horizontal list with channel cards or movie cards and wraps it in a titled
        // section. The badge shows items.Count.
        var list = MakeHScrollList();
        foreach (var entry in items)
            list.Items.Add(isChannel ? MakeChannelCard(entry, hexColor) : MakeMovieCard(entry));
        return MakeCategorySection(header, hexColor, items.Count, list);
    }

    private StackPanel BuildSeriesRow(string header, string hexColor, List<SeriesGroup> groups)
    {
        // Same layout as BuildEntryRow, with one series card per SeriesGroup. The badge counts
        // groups.
        var list = MakeHScrollList();
        foreach (var grp in groups)
            list.Items.Add(MakeSeriesCard(grp));
        return MakeCategorySection(header, hexColor, groups.Count, list);
    }

    private static StackPanel MakeCategorySection(string title, string hexColor, int count, ListBox lb)
    {
        // The accent is at full alpha. The count badge background uses the same colour at alpha
        // 46.
        var accent = ParseHex(hexColor, 255);
        var section = new StackPanel { Margin = new Thickness(0, 0, 0, 26) };

        // A four-column header: dot, title and count badge size to their content, and the rule
        // line stretches over the remaining width.
        var header = new Grid { Margin = new Thickness(2, 0, 2, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dot = new Border
        {
            Width = 8, Height = 8,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(accent)
        };
        Grid.SetColumn(dot, 0);
        header.Children.Add(dot);

        var titleText = new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);

        var countBadge = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(ParseHex(hexColor, 46)),
            Child = new TextBlock
            {
                Text = $"{count:N0}",
                Foreground = new SolidColorBrush(accent),
                FontSize = 11,
                FontWeight = FontWeights.Bold
            }
        };
        Grid.SetColumn(countBadge, 2);
        header.Children.Add(countBadge);

        var line = new Border
        {
            Height = 1,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        Grid.SetColumn(line, 3);
        header.Children.Add(line);

        section.Children.Add(header);

        // The row host stacks the list, a right-edge fade and two chevron buttons in one grid
        // cell.
        var rowHost = new Grid();
        rowHost.Children.Add(lb);

        // Hit testing is off so clicks on cards under the fade still reach them.
        var fade = new Border
        {
            Width = 56,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush(
                Color.FromArgb(0, 13, 13, 26), Color.FromArgb(224, 13, 13, 26),
                new Point(0, 0.5), new Point(1, 0.5))
        };
        rowHost.Children.Add(fade);

        var btnPrev = MakeScrollChevron("◀", HorizontalAlignment.Left);
        var btnNext = MakeScrollChevron("▶", HorizontalAlignment.Right);
        rowHost.Children.Add(btnPrev);
        rowHost.Children.Add(btnNext);

        // The ListBox's ScrollViewer exists only after its template is applied, so it is looked up
        // on Loaded and cached. Chevron clicks before then do nothing.
        ScrollViewer? sv = null;
        lb.Loaded += (_, _) =>
        {
            if (sv == null)
                sv = FindVisualChild<ScrollViewer>(lb);
        };
        // Each click moves three card pitches: 3 × 102 = 306 px. The backward step never goes
        // below offset 0.
        btnPrev.Click += (_, _) =>
            sv?.ScrollToHorizontalOffset(Math.Max(0, sv.HorizontalOffset - (CardWidth + CardGap) * 3));
        btnNext.Click += (_, _) =>
            sv?.ScrollToHorizontalOffset(sv.HorizontalOffset + (CardWidth + CardGap) * 3);

        // The chevrons show only while the pointer is over the row.
        rowHost.MouseEnter += (_, _) =>
        {
            btnPrev.Visibility = Visibility.Visible;
            btnNext.Visibility = Visibility.Visible;
        };
        rowHost.MouseLeave += (_, _) =>
        {
            btnPrev.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;
        };

        section.Children.Add(rowHost);
        return section;
    }

    /// <summary>
    /// A 34 px round button that starts hidden. It is not focusable, so clicking it does not take
    /// keyboard focus from the search box.
    /// </summary>
    private static Button MakeScrollChevron(string glyph, HorizontalAlignment align) => new()
    {
        Content = glyph,
        Width = 34,
        Height = 34,
        FontSize = 12,
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromArgb(160, 20, 20, 42)),
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
        HorizontalAlignment = align,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(align == HorizontalAlignment.Left ? 2 : 0, 0,
                               align == HorizontalAlignment.Right ? 2 : 0, 0),
        Cursor = Cursors.Hand,
        Visibility = Visibility.Collapsed,
        Focusable = false,
        Template = MakeCircleButtonTemplate()
    };

    private static ControlTemplate MakeCircleButtonTemplate()
    {
        // Replaces the default button look with a Border named "Bd". Its corner radius of 17 is
        // half the 34 px size, which makes the button a circle.
        var template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border)) { Name = "Bd" };
        // Background, brush and thickness come from the button through template bindings. The
        // hover trigger then overrides the Border's background by its name.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);

        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(208, 124, 58, 237)), "Bd"));
        template.Triggers.Add(hover);

        return template;
    }

    private static ListBox MakeHScrollList()
    {
        // A 150 px high list with no visible scroll bars. Items are laid out by a horizontal
        // VirtualizingStackPanel with recycling.
        var lb = new ListBox
        {
            Height = 150,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            SelectionMode = SelectionMode.Single
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(lb, ScrollBarVisibility.Hidden);
        ScrollViewer.SetVerticalScrollBarVisibility(lb, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(lb, true);
        VirtualizingPanel.SetVirtualizationMode(lb, VirtualizationMode.Recycling);

        var panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
        lb.ItemsPanel = new ItemsPanelTemplate(panel);

        // Selection is cleared straight away so no card stays highlighted. Each card's own mouse
        // handler starts playback.
        lb.SelectionChanged += (s, _) =>
        {
            if (s is ListBox list) list.SelectedItem = null;
        };

        ScrollViewer? sv = null;
        lb.Loaded += (_, _) =>
        {
            if (sv == null)
                sv = FindVisualChild<ScrollViewer>(lb);
        };
        // Turns the vertical wheel into sideways scrolling: the new offset is the old offset minus
        // Delta. One notch down (Delta -120) at offset 300 moves to 420. Handled stops parent
        // scrollers from also reacting.
        lb.PreviewMouseWheel += (_, e) =>
        {
            if (sv == null) return;
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
        };

        return lb;
    }

    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search that returns the first T found, or null. It sees only elements whose
        // templates are already applied.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            var deeper = FindVisualChild<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    // ─── Cards ────────────────────────────────────────────────────────────────

    private Border MakeChannelCard(M3UEntry entry, string hexColor)
    {
        // The colour comes from the full title and the text from the stripped title, so two
        // channels with the same stripped name can get different colours.
        var accent  = CardColor(entry.Title);
        var title   = StripPrefix(entry.Title);
        // The icon letter is the first character of the stripped title in uppercase, or a symbol
        // when stripping leaves nothing.
        var initial = title.Length > 0 ? title[0].ToString().ToUpper() : "◉";

        var card = MakeCardBorder();
        var grid = MakeCardGrid();

        var icon = MakeIconBorder(accent);
        icon.Child = new TextBlock
        {
            Text = initial,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(icon, 0);
        grid.Children.Add(icon);

        var titleText = MakeTitleText(title);
        Grid.SetRow(titleText, 1);
        grid.Children.Add(titleText);

        // The pill shows the entry's group, or "LIVE" when the group is empty, in the row's
        // colour.
        var pill = MakePill(string.IsNullOrEmpty(entry.Group) ? "● LIVE" : "● " + entry.Group,
            ParseHex(hexColor, 255), ParseHex(hexColor, 34));
        Grid.SetRow(pill, 2);
        grid.Children.Add(pill);

        // The star shares row 0 with the icon and sits at the top right.
        var star = MakeFavoriteStar(IsInMyChannels(entry));
        Grid.SetRow(star, 0);
        grid.Children.Add(star);
        star.PreviewMouseLeftButtonDown += (_, e) =>
        {
            ToggleMyChannel(entry, star);
            e.Handled = true;
        };

        card.ContextMenu = MakeChannelContextMenu(entry, star);
        // Preview events tunnel from the card down to the star, so the card sees star clicks
        // first. Returning here lets the star's handler toggle instead of starting playback.
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource == star) return;
            PlayIptvEntry(entry);
            e.Handled = true;
        };

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// An entry counts as saved when a saved channel has the same stream URL, ignoring case. An
    /// entry without a URL is never counted as saved.
    /// </summary>
    private static bool IsInMyChannels(M3UEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.Url) &&
        AppSettingsService.Instance.Current.TvChannels.Any(c =>
            c.StreamUrl.Equals(entry.Url, StringComparison.OrdinalIgnoreCase));

    private void ToggleMyChannel(M3UEntry entry, TextBlock star)
    {
        // Entries without a URL cannot be saved because the URL is the only matching key.
        if (string.IsNullOrWhiteSpace(entry.Url)) return;

        // Adds or removes the saved channel with this URL and updates the star. It then saves
        // settings and redraws the saved-channel list so both tabs agree.
        var settings = AppSettingsService.Instance.Current;
        var existing = settings.TvChannels.FirstOrDefault(c =>
            c.StreamUrl.Equals(entry.Url, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            settings.TvChannels.Remove(existing);
            SetStarState(star, false);
        }
        else
        {
            // The new Id is one more than the current maximum: Ids 1, 2 and 7 give 8. An empty
            // list starts at 1.
            int nextId = settings.TvChannels.Count > 0
                ? settings.TvChannels.Max(c => c.Id) + 1 : 1;
            settings.TvChannels.Add(new LiveChannel
            {
                Id        = nextId,
                Name      = StripPrefix(entry.Title),
                Icon      = "📺",
                StreamUrl = entry.Url,
                Category  = string.IsNullOrWhiteSpace(entry.Group) ? "TV" : entry.Group,
                IsOnAir   = false,
                Viewers   = 0
            });
            SetStarState(star, true);
        }

        AppSettingsService.Instance.Save();
        // Redrawing the full list also drops any search filter currently applied to the
        // saved-channel tab.
        _allChannels = settings.TvChannels;
        ApplyChannelList(_allChannels);
    }

    private static TextBlock MakeFavoriteStar(bool active)
    {
        var star = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -2, 0),
            Cursor = Cursors.Hand,
            ToolTip = "Agregar/quitar de Mis Canales"
        };
        SetStarState(star, active);
        return star;
    }

    private static void SetStarState(TextBlock star, bool active)
    {
        star.Text = active ? "★" : "☆";
        star.Foreground = active
            ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
            : new SolidColorBrush(Color.FromArgb(180, 160, 160, 192));
    }

    private ContextMenu MakeChannelContextMenu(M3UEntry entry, TextBlock star)
    {
        var menu = new ContextMenu();
        // The header reflects the saved state when the card is built. It is recomputed after each
        // toggle made through this menu item.
        var item = new MenuItem
        {
            Header = IsInMyChannels(entry) ? "Quitar de Mis Canales" : "Agregar a Mis Canales"
        };
        item.Click += (_, _) =>
        {
            ToggleMyChannel(entry, star);
            item.Header = IsInMyChannels(entry) ? "Quitar de Mis Canales" : "Agregar a Mis Canales";
        };
        menu.Items.Add(item);
        return menu;
    }

    private Border MakeMovieCard(M3UEntry entry)
    {
        var accent = CardColor(entry.Title);
        // Value includes the parentheses: "Film (1999)" gives year "(1999)" and title "Film".
        // Replace removes every copy of that text from the title.
        var yearMatch = Regex.Match(entry.Title, @"\((\d{4})\)");
        var year  = yearMatch.Success ? yearMatch.Value : "";
        var title = year.Length > 0 ? entry.Title.Replace(year, "").Trim() : entry.Title;

        var card = MakeCardBorder();
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            PlayIptvEntry(entry);
            e.Handled = true;
        };

        var grid = MakeCardGrid();

        var icon = MakeIconBorder(accent);
        icon.Child = new TextBlock
        {
            Text = "▶",
            FontSize = 13,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(icon, 0);
        grid.Children.Add(icon);

        var titleText = MakeTitleText(title);
        Grid.SetRow(titleText, 1);
        grid.Children.Add(titleText);

        if (year.Length > 0)
        {
            var yearText = new TextBlock
            {
                Text = year,
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 160, 160, 192)),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };
            Grid.SetRow(yearText, 2);
            grid.Children.Add(yearText);
        }

        card.Child = grid;
        return card;
    }

    private Border MakeSeriesCard(SeriesGroup grp)
    {
        // The series card shows the show name's initial and its episode text. A click plays
        // grp.First; when that is null the click is left unhandled and nothing plays.
        var accent  = CardColor(grp.ShowName);
        var initial = grp.ShowName.Length > 0 ? grp.ShowName[0].ToString().ToUpper() : "S";

        var card = MakeCardBorder();
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (grp.First == null) return;
            PlayIptvEntry(grp.First);
            e.Handled = true;
        };

        var grid = MakeCardGrid();

        var icon = MakeIconBorder(accent);
        icon.Child = new TextBlock
        {
            Text = initial,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(icon, 0);
        grid.Children.Add(icon);

        var titleText = MakeTitleText(grp.ShowName);
        Grid.SetRow(titleText, 1);
        grid.Children.Add(titleText);

        var episodes = new TextBlock
        {
            Text = grp.EpisodeText,
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromArgb(160, 160, 160, 192)),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetRow(episodes, 2);
        grid.Children.Add(episodes);

        card.Child = grid;
        return card;
    }

    private static Border MakeCardBorder()
    {
        // A 94 × 128 card with CardGap as its right margin. It starts with a 1× ScaleTransform
        // centred on the card, so hover can grow it in place.
        var card = new Border
        {
            Width = CardWidth,
            Height = 128,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, CardGap, 6),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(37, 37, 69)),
            Padding = new Thickness(6),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        card.Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Opacity = 0.35,
            BlurRadius = 8,
            ShadowDepth = 2,
            Direction = 270
        };
        card.Background = new LinearGradientBrush(
            Color.FromRgb(22, 22, 48), Color.FromRgb(13, 13, 26),
            new Point(0, 0), new Point(0, 1));

        card.MouseEnter += (s, _) =>
        {
            if (s is not Border b) return;
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237));
            // Raising the z-index draws the enlarged card over its neighbours. MouseLeave resets
            // it to 0.
            Panel.SetZIndex(b, 5);
            AnimateScale(b, 1.06, 140);
        };
        card.MouseLeave += (s, _) =>
        {
            if (s is not Border b) return;
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 37, 69));
            Panel.SetZIndex(b, 0);
            AnimateScale(b, 1.0, 140);
        };

        return card;
    }

    private static void AnimateScale(Border b, double to, int ms)
    {
        // Creates a ScaleTransform if the border currently has another transform, so the animation
        // always has a target.
        if (b.RenderTransform is not ScaleTransform scale)
        {
            scale = new ScaleTransform();
            b.RenderTransform = scale;
        }
        // Both axes animate to the same target with quadratic easing. Example: 1.06 grows a 94 px
        // card to about 99.6 px over 140 ms.
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new QuadraticEase()
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private static Grid MakeCardGrid()
    {
        var grid = new Grid();
        // The icon row takes the remaining height. The title row and the pill, year or episode row
        // size to their content.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return grid;
    }

    /// <summary>
    /// The icon tile is tinted from the accent: a diagonal gradient from alpha 85 to 21, with a
    /// border at alpha 80.
    /// </summary>
    private static Border MakeIconBorder(Color accent) => new()
    {
        Width = 38,
        Height = 38,
        CornerRadius = new CornerRadius(9),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Background = new LinearGradientBrush(
            Color.FromArgb(85, accent.R, accent.G, accent.B),
            Color.FromArgb(21, accent.R, accent.G, accent.B),
            new Point(0, 0), new Point(1, 1)),
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(Color.FromArgb(80, accent.R, accent.G, accent.B))
    };

    /// <summary>
    /// A 26 px MaxHeight with wrapping and character ellipsis keeps long titles inside the card.
    /// </summary>
    private static TextBlock MakeTitleText(string text) => new()
    {
        Text = text,
        FontSize = 10,
        FontWeight = FontWeights.Medium,
        Foreground = Brushes.White,
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        MaxHeight = 26,
        Margin = new Thickness(1, 4, 1, 0)
    };

    private static Border MakePill(string text, Color fg, Color bg) => new()
    {
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(5, 2, 5, 2),
        Margin = new Thickness(0, 3, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        Background = new SolidColorBrush(bg),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(fg)
        }
    };

    private static Color ParseHex(string hex, byte alpha)
    {
        try
        {
            // Accepts any colour string WPF's ColorConverter parses and swaps in the given alpha.
            // "#22C55E" with 34 gives ARGB(34, 0x22, 0xC5, 0x5E).
            var c = (Color)ColorConverter.ConvertFromString(hex);
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }
        catch
        {
            // Input that does not parse falls back to the first palette colour at the requested
            // alpha.
            return Color.FromArgb(alpha, 124, 58, 237);
        }
    }

    private static string StripPrefix(string title)
    {
        var m = _prefixStripRx.Match(title);
        // Cuts the whole match and trims the rest. A title with no match is returned as is.
        return m.Success ? title.Substring(m.Length).Trim() : title;
    }

    // ─── Playback ─────────────────────────────────────────────────────────────

    private void PlayIptvEntry(M3UEntry entry)
    {
        // Records the URL and stops the current stream first. The video surface stays hidden until
        // OnVlcPlaying reveals it.
        _currentIptvUrl = entry.Url;
        _mediaPlayer.Stop();

        IptvPlayer.Visibility = Visibility.Collapsed;
        PanelIdle.Visibility  = Visibility.Collapsed;
        TxtSelectedIcon.Text = "▶";
        TxtSelectedName.Text = entry.Title;
        TxtSelectedUrl.Text  = entry.Url;
        PanelSelected.Visibility = Visibility.Visible;

        TxtInfoTitle.Text = entry.Title;
        // The status text depends on Type: "Movie" and "Series" say loading, and every other type
        // says connecting to a live channel.
        TxtInfoMeta.Text  = entry.Type == "Movie" ? "Película · Cargando..."
                          : entry.Type == "Series" ? "Serie · Cargando..."
                          : "Canal en vivo · Conectando...";
        TxtCurrentProgram.Text = entry.Title;
        TxtCurrentMeta.Text    = "Conectando...";
        TxtMiniIcon.Text       = "▶";
        // The live badge shows only for entries whose Type is "Live". The toggle stays disabled
        // while connecting.
        BadgeLive.Visibility   = entry.Type == "Live" ? Visibility.Visible : Visibility.Collapsed;
        BtnToggleLive.IsEnabled   = false;
        BtnOpenExternal.IsEnabled = true;
        TxtLiveStatus.Text = "Conectando...";
        TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));

        try
        {
            // A relative or malformed URL throws in the Uri constructor, and the catch shows the
            // error state.
            using var media = new Media(_libVlc, new Uri(entry.Url, UriKind.Absolute));
            _mediaPlayer.Play(media);

            // Any earlier watchdog is stopped so only the latest entry can raise the error. A
            // stream that is not in the Playing state 15 s after Play shows the error panel.
            _iptvConnectTimeout?.Stop();
            _iptvConnectTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _iptvConnectTimeout.Tick += (_, _) =>
            {
                _iptvConnectTimeout?.Stop();
                if (_mediaPlayer.State != VLCState.Playing)
                    ShowPlayerError();
            };
            _iptvConnectTimeout.Start();
        }
        catch
        {
            ShowPlayerError();
        }
    }

    private void ShowPlayerError()
    {
        // Shared failure path for VLC errors, bad URLs and the watchdog. It keeps the URL visible
        // and leaves the copy button enabled.
        _iptvConnectTimeout?.Stop();
        IptvPlayer.Visibility    = Visibility.Collapsed;
        PanelSelected.Visibility = Visibility.Visible;
        TxtInfoMeta.Text    = "No se puede reproducir este stream";
        TxtSelectedUrl.Text = _currentIptvUrl ?? "";
        TxtLiveStatus.Text  = "Error";
        TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        BtnOpenExternal.IsEnabled = true;
    }

    private void BtnOpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // Copies the URL requested most recently, falling back to the selected channel's URL. It
        // changes the button label for 2 s, then restores it.
        var url = _currentIptvUrl ?? _selectedChannel?.StreamUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            // A clipboard failure is swallowed by the empty catch, so the label does not change.
            Clipboard.SetText(url);
            TxtCopyUrlLabel.Text = "✓ Copiado";
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                TxtCopyUrlLabel.Text = "Copiar URL";
                timer.Stop();
            };
            timer.Start();
        }
        catch
        {
        }
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        // Only one fullscreen window at a time. A repeat request only brings the open one to the
        // front.
        if (_fullscreenWin != null)
        {
            _fullscreenWin.Activate();
            return;
        }

        var url = _currentIptvUrl ?? _selectedChannel?.StreamUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        // The embedded player is stopped so only the fullscreen window plays the stream.
        _mediaPlayer.Stop();

        // A separate LibVLC and player with the same options. The window's Closed handler disposes
        // them.
        var fsVlc = new LibVLC("--no-video-title-show", "--network-caching=800",
            "--clock-jitter=0", "--clock-synchro=0", "--http-reconnect");
        var fsPlayer = new MediaPlayer(fsVlc);
        var videoView = new LibVLCSharp.WPF.VideoView { MediaPlayer = fsPlayer };

        var win = new Window
        {
            Title = TxtSelectedName.Text.Length > 0 ? TxtSelectedName.Text : "StreamBoss TV",
            Background = Brushes.Black,
            WindowStyle = WindowStyle.None,
            WindowState = WindowState.Maximized,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            Content = videoView
        };

        // Escape, F11 or a double-click closes the window.
        win.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Escape || ke.Key == Key.F11)
                win.Close();
        };
        win.MouseDoubleClick += (_, _) => win.Close();
        // Playback waits for ContentRendered, so the VideoView is inside a shown window before
        // play starts.
        win.ContentRendered += (_, _) =>
        {
            try
            {
                using var media = new Media(fsVlc, new Uri(url, UriKind.Absolute));
                fsPlayer.Play(media);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "StreamBossTVView: no se pudo reproducir el stream en pantalla completa");
            }
        };
        // On close, the window reference is cleared and the window's own instances are disposed.
        // The embedded player then resumes the same URL unless the view has already unloaded.
        win.Closed += (_, _) =>
        {
            _fullscreenWin = null;
            fsPlayer.Stop();
            fsPlayer.Dispose();
            fsVlc.Dispose();
            if (_viewUnloaded) return;

            try
            {
                using var media = new Media(_libVlc, new Uri(url, UriKind.Absolute));
                _mediaPlayer.Play(media);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "StreamBossTVView: no se pudo reanudar el player embebido al salir de pantalla completa");
            }
        };

        _fullscreenWin = win;
        win.Show();
    }

    private void IptvPlayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the embedded video opens fullscreen, or focuses the fullscreen window
        // that is already open.
        if (e.ClickCount == 2)
            BtnFullscreen_Click(sender, e);
    }

    // ─── Search ───────────────────────────────────────────────────────────────

    private void SearchBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        TxtSearch.Focus();

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = TxtSearch.Text.Trim();
        if (_activeTab == "MIS_CANALES")
        {
            // Lower-casing both sides makes the name and category match case-insensitive. An empty
            // query shows the whole list.
            var ql = q.ToLowerInvariant();
            var filtered = string.IsNullOrEmpty(q) ? _allChannels
                : _allChannels.Where(c =>
                    c.Name.ToLowerInvariant().Contains(ql) ||
                    c.Category.ToLowerInvariant().Contains(ql)).ToList();
            ApplyChannelList(filtered);
            return;
        }

        // IPTV search runs only after a catalog load has started. Clearing the box rebuilds the
        // full catalog.
        if (_activeTab == "IPTV" && _iptvStarted)
        {
            if (string.IsNullOrEmpty(q))
            {
                BuildIptvCatalog();
                return;
            }

            // Matches on title or group, ignoring case, and keeps the first 150 hits in list
            // order.
            var results = _allIptvFlat
                .Where(m => m.Title.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                            m.Group.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(150).ToList();

            IptvCatalogPanel.Children.Clear();
            if (results.Count == 0)
            {
                IptvCatalogPanel.Children.Add(new TextBlock
                {
                    Text = "Sin resultados para \"" + q + "\"",
                    Foreground = new SolidColorBrush(Color.FromArgb(128, 160, 160, 200)),
                    FontSize = 13,
                    Margin = new Thickness(0, 24, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                return;
            }

            // Only Live and Movie entries are displayed. Matches of other types still count toward
            // the 150.
            var live   = results.Where(m => m.Type == "Live").ToList();
            var movies = results.Where(m => m.Type == "Movie").ToList();

            if (live.Count > 0)
                IptvCatalogPanel.Children.Add(BuildEntryRow($"⊹  Canales ({live.Count})", "#7C3AED", live, true));
            if (movies.Count > 0)
                IptvCatalogPanel.Children.Add(BuildEntryRow($"▣  Películas ({movies.Count})", "#F97316", movies, false));
        }
    }

    // ─── Channel actions ──────────────────────────────────────────────────────

    private void ChannelItem_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each channel item carries its LiveChannel in Tag.
        if (sender is FrameworkElement fe && fe.Tag is LiveChannel ch)
            SelectChannel(ch);
    }

    private void ChannelCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Same hover and rest border colours as the IPTV cards built by MakeCardBorder.
        if (sender is System.Windows.Controls.Border card)
            card.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED));
    }

    private void ChannelCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is System.Windows.Controls.Border card)
            card.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x25, 0x25, 0x45));
    }

    private void SelectChannel(LiveChannel ch)
    {
        _selectedChannel = ch;
        // IndexOf keeps prev/next in step with clicks. It returns -1 when the channel is not in
        // _allChannels.
        _channelIndex = _allChannels.IndexOf(ch);
        _currentIptvUrl = ch.StreamUrl;
        // Publishes the index through AppState.
        AppState.SetCurrentChannelIndex(_channelIndex);

        // Any current stream stops first, even when the new channel will not auto-play.
        _mediaPlayer.Stop();
        IptvPlayer.Visibility    = Visibility.Collapsed;
        PanelIdle.Visibility     = Visibility.Collapsed;
        PanelSelected.Visibility = Visibility.Visible;

        TxtSelectedIcon.Text = ch.Icon;
        TxtSelectedName.Text = ch.Name;
        TxtSelectedUrl.Text  = string.IsNullOrWhiteSpace(ch.StreamUrl)
            ? "Sin URL de stream configurada" : ch.StreamUrl;

        BadgeLive.Visibility = ch.IsOnAir ? Visibility.Visible : Visibility.Collapsed;

        TxtInfoTitle.Text = ch.Name;
        TxtInfoMeta.Text  = ch.Category + " · " + (ch.IsOnAir ? "En vivo" : "Fuera de aire");
        TxtViewers.Text   = ch.Viewers > 0 ? $"{ch.Viewers:N0} viewers" : "";

        TxtLiveStatus.Text       = ch.IsOnAir ? "● En vivo" : "Detenido";
        TxtLiveStatus.Foreground = new System.Windows.Media.SolidColorBrush(
            ch.IsOnAir ? System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)
                       : System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
        BtnToggleLive.Content   = ch.IsOnAir ? "■  Detener" : "▶  Ver canal";
        BtnToggleLive.IsEnabled = true;
        BtnOpenExternal.IsEnabled = !string.IsNullOrWhiteSpace(ch.StreamUrl);

        TxtMiniIcon.Text       = ch.Icon;
        TxtCurrentProgram.Text = ch.Name;
        TxtCurrentMeta.Text    = ch.IsOnAir ? "En vivo" : "Fuera de aire";

        // Only channels that are on air and have a URL start playing. Others just show their
        // details.
        if (!string.IsNullOrWhiteSpace(ch.StreamUrl) && ch.IsOnAir)
        {
            try
            {
                using var media = new Media(_libVlc, new Uri(ch.StreamUrl, UriKind.Absolute));
                _mediaPlayer.Play(media);
            }
            catch
            {
                ShowPlayerError();
            }
        }
    }

    private void OnStatsRefreshed()
    {
        Dispatcher.InvokeAsync(() =>
        {
            var viewers = StreamBoss.Services.AppState.TvViewers;
            // Overwrites the viewer count only when it is positive. Otherwise the last text stays.
            if (viewers > 0) TxtViewers.Text = $"{viewers:N0} viewers";
        });
    }

    private void BtnToggleLive_Click(object sender, RoutedEventArgs e)
    {
        // Flips the on-air flag, saves, redraws the list and reselects the channel. Reselecting
        // starts playback when the channel goes on air and stops it when it goes off.
        if (_selectedChannel == null) return;
        _selectedChannel.IsOnAir = !_selectedChannel.IsOnAir;
        AppSettingsService.Instance.Save();
        // Clearing first makes the list regenerate its items, because assigning the same list
        // instance again would not change ItemsSource.
        ChannelList.ItemsSource = null;
        ChannelList.ItemsSource = _allChannels;
        SelectChannel(_selectedChannel);
    }

    // ─── Add channel ─────────────────────────────────────────────────────────

    private void BtnAgregarCanal_Click(object sender, RoutedEventArgs e)
    {
        // Resets the add form each time it opens.
        TxtNewName.Text = "";
        TxtNewUrl.Text  = "";
        TxtIconPreview.Text = "◉";
        CboCategory.SelectedIndex = 0;
        TxtAddError.Visibility = Visibility.Collapsed;
        AddChannelOverlay.Visibility = Visibility.Visible;
        TxtNewName.Focus();
    }

    private void BtnCloseAddChannel_Click(object sender, RoutedEventArgs e) =>
        AddChannelOverlay.Visibility = Visibility.Collapsed;

    private void BtnPickIcon_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
            TxtIconPreview.Text = btn.Tag?.ToString() ?? "◉";
    }

    private void BtnSaveChannel_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtNewName.Text.Trim();
        // A name is required. The URL may be left empty.
        if (string.IsNullOrEmpty(name))
        {
            TxtAddError.Text = "El nombre del canal es obligatorio.";
            TxtAddError.Visibility = Visibility.Visible;
            TxtNewName.Focus();
            return;
        }
        TxtAddError.Visibility = Visibility.Collapsed;

        var settings = AppSettingsService.Instance.Current;
        // Same Id rule as ToggleMyChannel: the current maximum plus one, or 1 for an empty list.
        int nextId = settings.TvChannels.Count > 0
            ? settings.TvChannels.Max(c => c.Id) + 1 : 1;

        // The category comes from the selected ComboBoxItem, or "TV" when none is selected. The
        // new channel starts off air, so selecting it shows details without playing.
        var newChannel = new LiveChannel
        {
            Id        = nextId,
            Name      = name,
            Icon      = TxtIconPreview.Text,
            StreamUrl = TxtNewUrl.Text.Trim(),
            Category  = (CboCategory.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "TV",
            IsOnAir   = false,
            Viewers   = 0
        };

        settings.TvChannels.Add(newChannel);
        AppSettingsService.Instance.Save();

        AddChannelOverlay.Visibility = Visibility.Collapsed;
        _allChannels = settings.TvChannels;
        ApplyChannelList(_allChannels);
        SelectChannel(newChannel);
    }

    // ─── Remote control ────────────────────────────────────────────────────────

    private void BtnControlRemoto_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the shared window, or creates a new one owned by this view's window when none
        // exists or it is no longer loaded. Each click toggles its visibility.
        if (_remoteWindow == null || !_remoteWindow.IsLoaded)
            _remoteWindow = new RemoteControlWindow { Owner = Window.GetWindow(this) };

        if (_remoteWindow.IsVisible) _remoteWindow.Hide();
        else                         _remoteWindow.Show();
    }

    private void BtnSocial_Click(object sender, RoutedEventArgs e) => Navigate("SocialMedia");

    private void QuickCtrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Buttons carry their action in Tag. Play and stop act on the embedded player once any URL
        // has been requested; before that they act on DeckA of the radio engine.
        switch (btn.Tag?.ToString())
        {
            case "play":
                if (_currentIptvUrl != null)
                {
                    // A paused player resumes. Any other state except Playing opens a fresh Media
                    // from the URL. When already playing, only the status text changes.
                    if (_mediaPlayer.State == VLCState.Paused)
                    {
                        _mediaPlayer.Play();
                    }
                    else if (_mediaPlayer.State != VLCState.Playing)
                    {
                        try
                        {
                            using var media = new Media(_libVlc, new Uri(_currentIptvUrl, UriKind.Absolute));
                            _mediaPlayer.Play(media);
                        }
                        catch
                        {
                            ShowPlayerError();
                            return;
                        }
                    }
                    TxtCurrentMeta.Text = "Reproduciendo...";
                    break;
                }
                RadioEngineService.Instance.DeckA.Play();
                break;
            case "stop":
                if (_currentIptvUrl != null)
                {
                    _mediaPlayer.Stop();
                    IptvPlayer.Visibility    = Visibility.Collapsed;
                    PanelSelected.Visibility = _selectedChannel != null ? Visibility.Visible : Visibility.Collapsed;
                    PanelIdle.Visibility     = _selectedChannel == null ? Visibility.Visible : Visibility.Collapsed;
                    TxtCurrentMeta.Text = "Pausado";
                    TxtLiveStatus.Text  = "Detenido";
                    TxtLiveStatus.Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                    break;
                }
                RadioEngineService.Instance.DeckA.Pause();
                break;
            case "prev":
                if (_allChannels.Count > 0)
                {
                    // Wraps backward: from index 0 in a list of 5, (0 − 1 + 5) % 5 = 4.
                    _channelIndex = (_channelIndex - 1 + _allChannels.Count) % _allChannels.Count;
                    SelectChannel(_allChannels[_channelIndex]);
                }
                break;
            case "next":
                if (_allChannels.Count > 0)
                {
                    // Wraps forward: from index 4 in a list of 5, 5 % 5 = 0.
                    _channelIndex = (_channelIndex + 1) % _allChannels.Count;
                    SelectChannel(_allChannels[_channelIndex]);
                }
                break;
        }
    }

    private void SliderTVVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged during InitializeComponent, before the player exists,
        // hence the null check.
        if (_mediaPlayer != null)
            _mediaPlayer.Volume = (int)e.NewValue;
        RefreshVolDisplay();
    }

    private void RefreshVolDisplay()
    {
        // Shows 85, the constructor's starting volume, while no player exists yet.
        var volume = _mediaPlayer?.Volume ?? 85;
        TxtTVVol.Text = $"♪ {volume}";
    }

    private void Navigate(string id)
    {
        // Navigation goes through the host window's MainViewModel. It does nothing when the
        // DataContext is another type.
        if (Window.GetWindow(this)?.DataContext is ViewModels.MainViewModel vm)
            vm.NavigateCommand.Execute(id);
    }

    private void LoadChannels()
    {
        // Falls back to a new empty list when settings hold none.
        _allChannels = AppSettingsService.Instance.Current.TvChannels ?? new List<LiveChannel>();
        ApplyChannelList(_allChannels);
    }

    private void ApplyChannelList(List<LiveChannel> channels)
    {
        // Binds a copy of the list, or nothing when it is empty so that the empty-state panel
        // shows alone. The count text uses the singular form only for exactly one channel.
        ChannelList.ItemsSource = channels.Count > 0 ? new List<LiveChannel>(channels) : null;
        EmptyState.Visibility   = channels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtChannelCount.Text    = channels.Count == 1 ? "1 canal" : $"{channels.Count} canales";
        TxtBadgeCount.Text      = channels.Count.ToString();
    }
}
