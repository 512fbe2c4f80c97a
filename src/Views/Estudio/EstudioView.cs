/*
 * Sets up the studio view. The constructor paints the initial state of every section, starts a
 * 1-second clock timer and a 250 ms deck timer, subscribes to events of the singleton services,
 * and on Unloaded stops the timers and detaches the handlers. Decks are picked by the strings "A"
 * and "B" in the helpers. Each helper tests deck == "A", so any other value is treated as deck B.
 * The deck timer polls the meters, positions and play state. It repaints the deck cards and the
 * live pill only when the watched state changes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using MediaColor = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using WinFormsBrushes = System.Windows.Media.Brushes;
using WpfColors = System.Windows.Media.Colors;
using WpfControls = System.Windows.Controls;
using WpfApplication = System.Windows.Application;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView : UserControl
{
    /// <summary>
    /// A frozen brush is immutable, which makes it cheaper for WPF to use and lets it be shared
    /// across threads.
    /// </summary>
    private static SolidColorBrush FrozenBrush(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // Motores de audio — se obtienen del singleton una sola vez
    private readonly AudioService _deckA = RadioEngineService.Instance.DeckA;
    /// <summary>
    /// Both decks are taken from the RadioEngineService singleton when the field is initialized.
    /// The view only holds references to them.
    /// </summary>
    private readonly AudioService _deckB = RadioEngineService.Instance.DeckB;

    private readonly DatabaseService _libraryDb = new(string.Empty);
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so the handlers can update controls directly.
    /// </summary>
    private readonly DispatcherTimer _clockTimer  = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _deckTimer   = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// While a position slider is being dragged, the timer leaves that slider alone.
    /// </summary>
    private bool _draggingA, _draggingB;
    /// <summary>
    /// Set around the slider writes in UpdateDeckPosition so programmatic moves can be told apart
    /// from user seeks.
    /// </summary>
    private bool _updatingSliderA, _updatingSliderB;
    /// <summary>
    /// Last-seen play states. The timer repaints only when they change.
    /// </summary>
    private bool _lastPlayingA, _lastPlayingB;
    /// <summary>
    /// Nullable so the first tick always paints the live pill, because null never equals a bool.
    /// </summary>
    private bool? _lastCombinedPlaying;
    /// <summary>
    /// Nine mini pads, built by BuildMiniPads.
    /// </summary>
    private readonly Border[] _miniPads = new Border[9];

    private string _currentBrowserPath = "";
    private string _mediaBrowserSource = "MUSICA";
    private string _mediaBrowserSortCol = "";
    private bool _mediaBrowserSortAsc = true;
    private List<string> _mediaBrowserOrderedPaths = new();
    private readonly DispatcherTimer _recordingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Point? _browserDragStart;
    private Guid? _mediaBrowserPlaylistId;
    private DateTime? _recordingStartedAt;
    private List<WeatherVoiceService.CityResult> _weatherSearchResults = new();
    /// <summary>
    /// One loading flag per settings section. Each flag guards its section's save handlers during a
    /// programmatic load.
    /// </summary>
    private bool _loadingWeatherUI, _loadingLinerUI, _loadingHourUI, _loadingRecordingUI, _loadingRelayUI;
    private bool? _lastAutoDjOn;
    private bool _lastOnAir;
    /// <summary>
    /// -1 can never equal a real queue count, so the first comparison always counts as a change.
    /// </summary>
    private int _lastAutoDjQueueCount = -1;
    private Border? _selectedQuickAccessBtn;
    private readonly List<string> _activityLog = new();
    /// <summary>
    /// Seven relay day toggles, one per weekday.
    /// </summary>
    private readonly ToggleButton[] _relayDayButtons = new ToggleButton[7];
    // Pestañas superiores y de Programación: botón i ↔ panel i (InitTopTabs / InitProgTabs).
    private ToggleButton[]? _topTabButtons, _progTabButtons;
    private StackPanel[]? _topTabPanels, _progTabPanels;

    /// <summary>
    /// InitializeComponent must run first because every refresh below uses named XAML controls. The
    /// clock text is set right away so it is not blank until the first tick.
    /// </summary>
    public EstudioView()
    {
        InitializeComponent();
        TxtClock.Text = DateTime.Now.ToString("h:mm:ss tt");

        // ── MESA ──
        RefreshDeckCard("A");
        RefreshDeckCard("B");

        // ── MICRÓFONO ──
        RefreshMicDevices();
        RefreshMicUI(MicrophoneService.Instance.IsActive);

        // ── AUTO DJ ──
        RefreshRecordingUI();
        BuildMiniPads();
        RefreshGenreRuleGenres();
        RenderGenreRules();
        RenderFolderRules();
        TxtGenreRepeat.Text = AutoDjFolderService.Instance.GenreRepeatRotation.ToString();
        ChkGenreMaintainAuto.IsChecked = AutoDjFolderService.Instance.GenreMaintainAuto;
        TxtGenreRefillThreshold.Text = AutoDjFolderService.Instance.GenreRefillThreshold.ToString();
        ChkFolderMaintainAuto.IsChecked = AutoDjFolderService.Instance.FolderMaintainAuto;
        TxtFolderRefillThreshold.Text = AutoDjFolderService.Instance.FolderRefillThreshold.ToString();
        RefreshAutoDjStatus();
        RenderAutoDjQueuePreview();

        // ── ENCODER ──
        RefreshEncoderStatus();

        // ── BIBLIOTECA ──
        RefreshLibraryGenres();
        RunLibrarySearch();

        // ── EXPLORADOR ──
        InitFileBrowser();

        // ── RETRANSMITIR ──
        BuildRelayDayToggles();
        LoadRelayFields();
        RefreshRelayUI();

        // ── NAVEGACIÓN SUPERIOR ──
        InitTopTabs();

        // ── PROGRAMACIÓN AVANZADA ──
        InitProgramacion();

        // Each clock tick also recomputes the scheduler stats, so the next-event text moves
        // forward as events pass.
        _clockTimer.Tick += (_, _) => { TxtClock.Text = DateTime.Now.ToString("h:mm:ss tt"); RefreshSchedulerStats(); };
        _clockTimer.Start();
        _deckTimer.Tick += DeckTimer_Tick;
        _deckTimer.Start();

        // The services are singletons that outlive this view. Each subscription here is undone in
        // the Unloaded handler.
        RadioEngineService.Instance.DeckTrackLoaded += OnDeckTrackLoaded;
        MicrophoneService.Instance.PeakAvailable    += OnMicPeak;
        MicrophoneService.Instance.ActiveChanged    += OnMicActiveChangedEvt;
        CartWallService.Instance.SlotAssignmentChanged += OnMiniPadAssignmentChanged;
        CartWallService.Instance.SlotPlayingChanged += OnMiniPadPlayingChanged;
        AutoDjFolderService.Instance.RulesChanged   += OnAutoDjRulesChanged;
        AutoDjFolderService.Instance.AutoRefilled   += OnAutoDjAutoRefilled;

        AppState.StatsRefreshed += OnStatsRefreshed;
        RadioRelayService.Instance.StateChanged    += OnRelayStateChanged;

        // When Auto DJ starts playing (auto-chain or first play), sync the matching deck card.
        RadioEngineService.Instance.AutoDJ.LoadTrackRequested += OnAutoDJLoadTrack;
        RadioEngineService.Instance.AutoDJ.PlayDeckRequested  += OnAutoDJPlayDeck;
        RadioEngineService.Instance.AutoDJ.AutoDJEnded         += OnAutoDJEnded;

        PlaybackHistoryService.Instance.EntryAdded += OnMediaBrowserHistoryEntryAdded;

        // Stops the timers and detaches every handler, including the scheduler, weather and
        // recording ones, so the services no longer call into this control.
        Unloaded += (_, _) =>
        {
            _clockTimer.Stop();
            _deckTimer.Stop();
            RadioEngineService.Instance.DeckTrackLoaded              -= OnDeckTrackLoaded;
            MicrophoneService.Instance.PeakAvailable                 -= OnMicPeak;
            MicrophoneService.Instance.ActiveChanged                 -= OnMicActiveChangedEvt;
            CartWallService.Instance.SlotAssignmentChanged           -= OnMiniPadAssignmentChanged;
            CartWallService.Instance.SlotPlayingChanged              -= OnMiniPadPlayingChanged;
            AutoDjFolderService.Instance.RulesChanged                -= OnAutoDjRulesChanged;
            AutoDjFolderService.Instance.AutoRefilled                -= OnAutoDjAutoRefilled;
            RadioEngineService.Instance.AutoDJ.LoadTrackRequested    -= OnAutoDJLoadTrack;
            RadioEngineService.Instance.AutoDJ.PlayDeckRequested     -= OnAutoDJPlayDeck;
            RadioEngineService.Instance.AutoDJ.AutoDJEnded           -= OnAutoDJEnded;
            AppState.StatsRefreshed                                  -= OnStatsRefreshed;
            PlaybackHistoryService.Instance.EntryAdded               -= OnMediaBrowserHistoryEntryAdded;
            RadioRelayService.Instance.StateChanged                  -= OnRelayStateChanged;
            AdvancedSchedulerService.Instance.DataChanged -= OnSchedulerDataChanged;
            AdvancedSchedulerService.Instance.ActivityLogged -= OnSchedulerActivityLogged;
            WeatherVoiceService.Instance.DataChanged -= OnWeatherDataChanged;
            LocalRecordingService.Instance.RecordingStateChanged -= OnRecordingStateChanged;
            _recordingTimer.Stop();
        };
    }

    // ─── Motores de audio (Singleton) ─────────────────────────────────────────
    // Los motores viven en RadioEngineService.Instance — no se crean aquí.

    // ─── Deck timer / metering ───────────────────────────────────────────────

    private void DeckTimer_Tick(object? sender, EventArgs e)
    {
        // Runs every 250 ms. The meters always update, but a deck's position is skipped while its
        // slider is being dragged.
        UpdateDeckMeter("A");
        UpdateDeckMeter("B");
        if (!_draggingA) UpdateDeckPosition("A");
        if (!_draggingB) UpdateDeckPosition("B");

        // Tarjeta "REPRODUCIENDO / LISTO" — solo RefreshDeckCard si cambió.
        if (_deckA.IsPlaying != _lastPlayingA) { _lastPlayingA = _deckA.IsPlaying; RefreshDeckCard("A"); }
        if (_deckB.IsPlaying != _lastPlayingB) { _lastPlayingB = _deckB.IsPlaying; RefreshDeckCard("B"); }

        // Pill "EN VIVO / EN ESPERA": solo tocar TextBlock.Background, Text, Foreground
        // cuando el valor combinado realmente cambia.
        bool combined = _deckA.IsPlaying || _deckB.IsPlaying;
        // The pill's text, background and brushes are assigned only on a real change in the
        // combined playing state.
        if (combined != _lastCombinedPlaying)
        {
            _lastCombinedPlaying = combined;
            TxtStudioState.Text     = combined ? "EN VIVO"    : "EN ESPERA";
            BadgeStudioState.Background = combined ? _liveBadgeBg : _idleBadgeBg;
            var stateColor = combined
                ? (Brush)_liveStateColor
                : (Brush)(TryFindResource("BrTextMuted") ?? MediaBrushes.Gray);
            TxtStudioState.Foreground = stateColor;
            DotStudioState.Fill       = stateColor;
        }

        // When both decks play, deck A's title is shown.
        TxtNowPlaying.Text = _deckA.IsPlaying   ? RadioEngineService.Instance.MetaA.Title
                           : _deckB.IsPlaying    ? RadioEngineService.Instance.MetaB.Title
                           : "Nada reproduciéndose";

        RefreshAutoDjStatus();
    }

    private void UpdateDeckMeter(string deck)
    {
        // Treats the peak as a 0..1 value and scales it to the 0..100 meter, clamped. A peak of
        // 0.42 gives 42, and 1.3 gives 100.
        float peak = deck == "A" ? RadioEngineService.Instance.PeakA : RadioEngineService.Instance.PeakB;
        var meter = deck == "A" ? MeterDeckA : MeterDeckB;
        meter.Value = Math.Clamp(peak * 100d, 0d, 100d);
    }

    /// <summary>Actualiza el slider y el tiempo del deck.</summary>
    private void UpdateDeckPosition(string deck)
    {
        var engine = deck == "A" ? _deckA : _deckB;
        var slider = deck == "A" ? SliderDeckAPos : SliderDeckBPos;
        var posBlock = deck == "A" ? TxtDeckAPos : TxtDeckBPos;
        var remainBlock = deck == "A" ? TxtDeckARemain : TxtDeckBRemain;

        // Without a duration, position divided by duration would give NaN or infinity, so the
        // slider and times reset to zero instead.
        if (engine.Duration == TimeSpan.Zero)
        {
            if (deck == "A") _updatingSliderA = true; else _updatingSliderB = true;
            slider.Value = 0;
            if (deck == "A") _updatingSliderA = false; else _updatingSliderB = false;
            posBlock.Text = "00:00";
            remainBlock.Text = "-00:00";
            return;
        }

        if (deck == "A") _updatingSliderA = true; else _updatingSliderB = true;
        // The slider runs from 0 to 100. At 45 s of a 180 s track it reads 25.
        slider.Value = (engine.Position.TotalSeconds / engine.Duration.TotalSeconds) * 100.0;
        if (deck == "A") _updatingSliderA = false; else _updatingSliderB = false;

        posBlock.Text = FormatTime(engine.Position);
        // At 0:45 of 3:00 the remaining time shows "-02:15".
        remainBlock.Text = "-" + FormatTime(engine.Duration - engine.Position);
    }

    /// <summary>
    /// mm\:ss drops the hours component, so 1:05:00 prints as "05:00".
    /// </summary>
    private static string FormatTime(TimeSpan t) => t.ToString(@"mm\:ss");

    /// <summary>Refresca el título, el estado, el volumen y el botón de reproducción de un deck en la UI.</summary>
    private void RefreshDeckCard(string deck)
    {
        var engine = deck == "A" ? _deckA : _deckB;
        var title = deck == "A" ? TxtDeckATitle : TxtDeckBTitle;
        var ready = deck == "A" ? TxtDeckAReady : TxtDeckBReady;
        var vol = deck == "A" ? SliderDeckAVol : SliderDeckBVol;
        var play = deck == "A" ? BtnDeckAPlay : BtnDeckBPlay;

        var meta = deck == "A" ? RadioEngineService.Instance.MetaA : RadioEngineService.Instance.MetaB;
        // An empty deck (zero duration) shows "Sin pista" instead of stale metadata.
        title.Text = engine.Duration > TimeSpan.Zero ? meta.Title : "Sin pista";
        ready.Text = engine.IsPlaying ? "REPRODUCIENDO" : "LISTO";
        // The engine's channel volume is scaled by 100 for the slider.
        vol.Value = (deck == "A" ? RadioEngineService.Instance.ChannelVolumeA : RadioEngineService.Instance.ChannelVolumeB) * 100;
        play.Content = engine.IsPlaying ? "⏸" : "▶";
    }

    private void OnDeckTrackLoaded(string deck, string title, string bpm, string key)
    {
        // El evento puede dispararse desde cualquier hilo (carga de audio en
        // segundo plano, auto-avance del AutoDjService, etc.). Marshalizamos
        // al hilo UI antes de tocar TextBlocks/sliders.
        Dispatcher.InvokeAsync(() => RefreshDeckCard(deck));
    }


    // ─── Botones de deck: Play / Stop / Rew / Fwd / Next ─────────────────────

    private void BtnDeckAPlay_Click(object sender, RoutedEventArgs e) => TogglePlay("A");
    private void BtnDeckBPlay_Click(object sender, RoutedEventArgs e) => TogglePlay("B");
    private void BtnDeckAStop_Click(object sender, RoutedEventArgs e) => StopDeck("A");
    private void BtnDeckBStop_Click(object sender, RoutedEventArgs e) => StopDeck("B");
    /// <summary>
    /// Rewind and forward jump 10 seconds on the chosen deck.
    /// </summary>
    private void BtnDeckARew_Click(object sender, RoutedEventArgs e) => SeekRelative("A", -10);
    private void BtnDeckAFwd_Click(object sender, RoutedEventArgs e) => SeekRelative("A", 10);
    private void BtnDeckBRew_Click(object sender, RoutedEventArgs e) => SeekRelative("B", -10);
    private void BtnDeckBFwd_Click(object sender, RoutedEventArgs e) => SeekRelative("B", 10);
    /// <summary>
    /// Next loads the following item from the media browser into that deck.
    /// </summary>
    private void BtnDeckANext_Click(object sender, RoutedEventArgs e) => LoadNextFromMediaBrowser("A");
    private void BtnDeckBNext_Click(object sender, RoutedEventArgs e) => LoadNextFromMediaBrowser("B");
}
