/*
 * Code-behind for a two-deck radio DJ panel. It drives deck A and deck B of the shared
 * RadioEngineService, and two 200 ms timers refresh each deck's time display and spin its vinyl.
 * The constructor subscribes to engine, AutoDJ, microphone, history, playlist and jingle events
 * and restores whatever the decks already hold; the Unloaded handler removes those subscriptions
 * and stops the timers so the view stops reacting once it leaves the screen. Cue points, EQ dB
 * values and master volume are kept as local state here and pushed to the engine after each
 * change.
 */
using NAudio.Wave;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace StreamBoss.Views.RadioDJ
{
    public partial class RadioDJView : UserControl
    {
        // Engine (shared singleton — decks survive page navigation)
        private readonly StreamBoss.Services.AudioService _deckA = RadioEngineService.Instance.DeckA;
        /// <summary>
        /// Both deck services are read once, when the field initializers run, so this view keeps
        /// talking to the same two objects for its whole lifetime.
        /// </summary>
        private readonly StreamBoss.Services.AudioService _deckB = RadioEngineService.Instance.DeckB;

        /// <summary>
        /// Started by RefreshDeckOnLoad when the deck is already playing, and stopped by DoCue,
        /// OnDeckTrackLoaded and Unloaded; each tick refreshes the display and advances the vinyl.
        /// </summary>
        private readonly DispatcherTimer _timerA = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer _timerB = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private bool _seekingA, _seekingB;

        // Scratch — platter gesture over the whole vinyl disk (both decks)
        private readonly ScratchProvider _scratchProv = new ScratchProvider();
        private WaveOutEvent? _scratchOut;
        /// <summary>
        /// While a deck's flag is set, its timer tick leaves the vinyl angle alone so the scratch
        /// gesture alone decides the rotation.
        /// </summary>
        private bool _scratchingA, _scratchingB;
        private Point _lastScratchPos;
        /// <summary>
        /// Kept within 0–360 by the modulo in the timer ticks.
        /// </summary>
        private double _vinylAngleA, _vinylAngleB;
        /// <summary>
        /// Ticks into ScratchDecay_Tick every 30 ms; it is unsubscribed and stopped in Unloaded.
        /// </summary>
        private readonly DispatcherTimer _scratchDecay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        /// <summary>
        /// Five ticks per second times 40° gives 200°/s, or 12000° a minute, which is 12000 / 360 ≈
        /// 33.3 turns a minute.
        /// </summary>
        private const double VinylDegPerTick = 40.0; // 40° per 200 ms tick ≈ 33⅓ RPM
        private const double VinylDegPerPx = 3.0;

        // Quick-access tabs in the left panel: "" | "JINGLES" | "COMERCIALES" | "SONIDOS"
        private string _activeTab = "";
        /// <summary>
        /// Reads and writes AppState.ActiveDeck rather than a field, so an assignment here, such as
        /// the one in OnDeckTrackLoaded, changes the value seen by every reader of AppState.
        /// </summary>
        private string _lastActiveDeck { get => AppState.ActiveDeck; set => AppState.ActiveDeck = value; }

        // Quick-access jingles / comerciales lists — row = name + single play button
        private readonly Dictionary<string, Button> _jinglePlayButtons = new(StringComparer.OrdinalIgnoreCase);
        private string? _currentJinglePath; // path of jingle/comercial being auditioned via engine

        /// <summary>
        /// Started in the constructor and stopped in Unloaded; its ticks go to VuTimer_Tick.
        /// </summary>
        private readonly DispatcherTimer _vuTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };

        // Flash helpers — track active flash timers so repeated calls reset instead of stacking
        private readonly Dictionary<FrameworkElement, DispatcherTimer> _flashTimers = new();

        /// <summary>
        /// Shows flashValue at once and restores normalValue after duration. Each element owns at
        /// most one pending timer, so a repeat call stops the earlier one before it can restore
        /// early: two 300 ms flashes sent 100 ms apart keep the element flashed until 400 ms.
        /// </summary>
        private void FlashOpacity(FrameworkElement el, double flashValue, TimeSpan duration, double normalValue = 1.0)
        {
            if (_flashTimers.TryGetValue(el, out var existing)) existing.Stop();
            el.Opacity = flashValue;
            var timer = new DispatcherTimer { Interval = duration };
            // The timer stops itself and leaves the dictionary on its first tick, which makes it a
            // one-shot restore.
            timer.Tick += (_, _) => { el.Opacity = normalValue; timer.Stop(); _flashTimers.Remove(el); };
            _flashTimers[el] = timer;
            timer.Start();
        }

        /// <summary>
        /// Works like FlashOpacity but restores the given normalText rather than whatever the
        /// content was before. Both helpers share _flashTimers, so flashing the text and the
        /// opacity of the same button stops the other's pending restore.
        /// </summary>
        private void FlashButtonText(Button btn, string flashText, string normalText, TimeSpan duration)
        {
            if (_flashTimers.TryGetValue(btn, out var existing)) existing.Stop();
            btn.Content = flashText;
            var timer = new DispatcherTimer { Interval = duration };
            timer.Tick += (_, _) => { btn.Content = normalText; timer.Stop(); _flashTimers.Remove(btn); };
            _flashTimers[btn] = timer;
            timer.Start();
        }
        // Volume cache for non-reactive UI
        private float _masterVol = 100f;

        private string _lastClockText = "";

        // Tap BPM
        private readonly List<DateTime> _tapTimesA = new(), _tapTimesB = new();

        // Hot Cue
        private readonly TimeSpan?[] _cueA = new TimeSpan?[8];
        /// <summary>
        /// Eight hot-cue slots per deck; a null entry is an unset slot.
        /// </summary>
        private readonly TimeSpan?[] _cueB = new TimeSpan?[8];
        private KeyEventHandler? _hotCueKeyHandler;
        private Window? _hotCueWindow; // la ventana que recibió el manejador (al descargar, GetWindow ya es null)

        // Waveform peaks
        private float[]? _peaksA, _peaksB;

        // Crossfader
        private bool _updatingXFaderFromEngine;

        // Master EQ (dB)
        private float _eqHigh, _eqMid, _eqLow;

        // Loop
        private string _loopDeck = "A";
        /// <summary>
        /// Per-deck cue points; null makes DoCue treat the start of the track as the cue.
        /// </summary>
        private TimeSpan? _cuePosA, _cuePosB;
        private TimeSpan? _loopIn, _loopOut;
        private bool _loopActive;
        private DispatcherTimer? _loopTimer;

        // FX
        private readonly HashSet<string> _activeFX = new();
        private readonly Dictionary<string, (float depth, float reso, float wet)> _fxParams = new();
        private int _fxIndex;

        private bool _micPanelOpen;
        Nullable<Guid> _selectedListaId;

        // Samples
        private readonly Action?[] _sampleStoppedHandlers = new Action?[4];

        // Master VU
        private string _masterDeck = "A";

        // ── Library (shared browser state — mirrors LibraryView's source/query approach) ─
        private readonly DatabaseService _libraryDb = new DatabaseService(string.Empty);
        string _browserSource = "MUSICA";
        string _browserSortCol = "";
        bool _browserSortAsc = true;
        Nullable<Guid> _browserPlaylistId;

        /// <summary>
        /// InitializeComponent must run first, because the calls that follow (RefreshListasPanel,
        /// RenderDJJingles, RefreshDeckOnLoad) write to named controls that it creates.
        /// </summary>
        public RadioDJView()
        {
            InitializeComponent();

            _deckA.PlaybackStopped += OnDeckAStopped;
            _deckB.PlaybackStopped += OnDeckBStopped;
            _timerA.Tick += TimerA_Tick;
            _timerB.Tick += TimerB_Tick;
            _scratchDecay.Tick += ScratchDecay_Tick;
            InitScratch();

            RadioEngineService.Instance.DeckTrackLoaded += OnDeckTrackLoaded;
            RadioEngineService.Instance.BpmEstimated += OnBpmEstimated;
            RadioEngineService.Instance.JingleStateChanged += OnJingleStateChanged;
            AppState.MuteChanged += OnMuteChanged;
            RadioEngineService.Instance.AutoDJ.LoadTrackRequested += OnAutoDJLoadTrack;
            RadioEngineService.Instance.AutoDJ.PlayDeckRequested += OnAutoDJPlayDeck;
            RadioEngineService.Instance.AutoDJ.AutoDJEnded += OnAutoDJEnded;
            AppState.StatsRefreshed += OnStatsRefreshed;
            PlaylistService.PlaylistsChanged += OnPlaylistsChanged;
            RefreshListasPanel();

            JinglesCommercialsService.Instance.Changed += OnJinglesChanged;
            RenderDJJingles();
            RenderDJComerciales();

            _vuTimer.Tick += VuTimer_Tick;
            _vuTimer.Start();

            MicrophoneService.Instance.PeakAvailable += OnMicPeak;
            MicrophoneService.Instance.ActiveChanged += OnMicActiveChanged;
            PlaybackHistoryService.Instance.EntryAdded += OnHistoryEntryAdded;
            RadioEngineService.Instance.CrossfaderPositionChanged += OnCrossfaderPositionChanged;

            // The decks live in the engine and can already hold or be playing a track when this
            // view is created again, so their text, times and timers are rebuilt here.
            RefreshDeckOnLoad("A");
            RefreshDeckOnLoad("B");
            BadgeLiveStatus.Visibility = AppState.IsOnAir ? Visibility.Visible : Visibility.Collapsed;

            // The delegate is kept in a field so that Unloaded can pass the same instance to
            // RemoveHandler.
            _hotCueKeyHandler = OnHotCueKey;
            Loaded += (_, _) =>
            {
                // The window is looked up on Loaded, once the control sits in a window, and kept,
                // because Window.GetWindow no longer finds it during Unloaded.
                _hotCueWindow = Window.GetWindow(this);
                // handledEventsToo is true, so hot-cue keys still arrive when a focused child
                // control has already marked the key event handled.
                _hotCueWindow?.AddHandler(UIElement.PreviewKeyDownEvent, _hotCueKeyHandler, true);
            };

            Unloaded += (_, _) =>
            {
                _deckA.PlaybackStopped -= OnDeckAStopped;
                _deckB.PlaybackStopped -= OnDeckBStopped;
                _timerA.Tick -= TimerA_Tick;
                _timerB.Tick -= TimerB_Tick;
                _timerA.Stop();
                _timerB.Stop();
                _vuTimer.Stop();
                RadioEngineService.Instance.DeckTrackLoaded -= OnDeckTrackLoaded;
                RadioEngineService.Instance.BpmEstimated -= OnBpmEstimated;
                RadioEngineService.Instance.JingleStateChanged -= OnJingleStateChanged;
                AppState.MuteChanged -= OnMuteChanged;
                AppState.StatsRefreshed -= OnStatsRefreshed;
                PlaylistService.PlaylistsChanged -= OnPlaylistsChanged;
                RadioEngineService.Instance.AutoDJ.LoadTrackRequested -= OnAutoDJLoadTrack;
                RadioEngineService.Instance.AutoDJ.PlayDeckRequested -= OnAutoDJPlayDeck;
                RadioEngineService.Instance.AutoDJ.AutoDJEnded -= OnAutoDJEnded;
                MicrophoneService.Instance.PeakAvailable -= OnMicPeak;
                MicrophoneService.Instance.ActiveChanged -= OnMicActiveChanged;
                PlaybackHistoryService.Instance.EntryAdded -= OnHistoryEntryAdded;
                RadioEngineService.Instance.CrossfaderPositionChanged -= OnCrossfaderPositionChanged;
                JinglesCommercialsService.Instance.Changed -= OnJinglesChanged;
                _hotCueWindow?.RemoveHandler(UIElement.PreviewKeyDownEvent, _hotCueKeyHandler);

                // Stop comes before Dispose; both are skipped when no scratch output was ever
                // created.
                _scratchOut?.Stop();
                _scratchOut?.Dispose();
                _scratchDecay.Tick -= ScratchDecay_Tick;
                _scratchDecay.Stop();

                _loopTimer?.Stop();
                _loopTimer = null;

                // Only slots that hold a stored handler are detached from the matching sample
                // service, looked up by the same index.
                for (int i = 0; i < _sampleStoppedHandlers.Length; i++)
                {
                    var handler = _sampleStoppedHandlers[i];
                    if (handler != null) GetSampleSvc(i).PlaybackStopped -= handler;
                }

                foreach (var t in _flashTimers.Values) t.Stop();
                _flashTimers.Clear();
            };
        }

        /// <summary>
        /// InvokeAsync queues OnDeckStopped on the UI thread without blocking whoever raised
        /// PlaybackStopped.
        /// </summary>
        private void OnDeckAStopped() => Dispatcher.InvokeAsync(() => OnDeckStopped("A"));
        private void OnDeckBStopped() => Dispatcher.InvokeAsync(() => OnDeckStopped("B"));

        private void TimerA_Tick(object? sender, EventArgs e)
        {
            UpdateDeckDisplay("A");
            if (_deckA.IsPlaying && !_scratchingA)
            {
                // The angle wraps with modulo: 340° + 40° = 380°, stored as 20°.
                _vinylAngleA = (_vinylAngleA + VinylDegPerTick) % 360.0;
                RotVinylA.Angle = _vinylAngleA;
            }
        }

        private void TimerB_Tick(object? sender, EventArgs e)
        {
            UpdateDeckDisplay("B");
            if (_deckB.IsPlaying && !_scratchingB)
            {
                _vinylAngleB = (_vinylAngleB + VinylDegPerTick) % 360.0;
                RotVinylB.Angle = _vinylAngleB;
            }
        }

        /// <summary>
        /// Title, BPM and key come from the engine's saved metadata and are shown even for an empty
        /// deck; everything after the Duration check needs a loaded track.
        /// </summary>
        private void RefreshDeckOnLoad(string deck)
        {
            var svc = deck == "A" ? _deckA : _deckB;
            var timer = deck == "A" ? _timerA : _timerB;
            var meta = deck == "A" ? RadioEngineService.Instance.MetaA : RadioEngineService.Instance.MetaB;

            (deck == "A" ? TxtTitleA : TxtTitleB).Text = meta.Title;
            (deck == "A" ? TxtBpmA : TxtBpmB).Text = meta.Bpm;
            (deck == "A" ? TxtKeyA : TxtKeyB).Text = meta.Key;

            // A zero duration means no track is loaded, so the time labels, the timer and the
            // next-track display are left as they are.
            if (svc.Duration == TimeSpan.Zero) return;

            (deck == "A" ? TxtDurA : TxtDurB).Text = FormatTime(svc.Duration);
            UpdateDeckDisplay(deck);
            if (svc.IsPlaying)
            {
                (deck == "A" ? IcoPlayA : IcoPlayB).Text = "⏸";
                timer.Start();
            }
            UpdateNextTrackDisplay();
        }

        private void OnMuteChanged()
        {
            // Muting sends 0 to the engine without touching _masterVol, so unmuting restores the
            // knob level; for example 75 gives 0.75.
            RadioEngineService.Instance.MasterVolume = AppState.IsMuted ? 0f : _masterVol / 100f;
        }

        private void OnDeckTrackLoaded(string deck, string title, string bpm, string key)
        {
            // Invoke blocks the raising thread until the UI has been updated. The deck's timer is
            // stopped because a new track has just replaced the old one. The track is logged to
            // history, made the active deck, and its playhead is hidden before the waveform is
            // computed from the engine's file path.
            Dispatcher.Invoke(() =>
            {
                var svc = deck == "A" ? _deckA : _deckB;
                (deck == "A" ? _timerA : _timerB).Stop();
                (deck == "A" ? TxtTitleA : TxtTitleB).Text = title;
                (deck == "A" ? TxtBpmA : TxtBpmB).Text = bpm;
                (deck == "A" ? TxtKeyA : TxtKeyB).Text = key;
                (deck == "A" ? TxtDurA : TxtDurB).Text = FormatTime(svc.Duration);
                UpdateDeckDisplay(deck);
                UpdateNextTrackDisplay();
                AppState.UpdateNowPlaying(title, "Deck " + deck);
                AddToHistory(title, "Deck " + deck, FormatTime(svc.Duration), svc.FilePath ?? "");
                _lastActiveDeck = deck;
                (deck == "A" ? PlayheadA : PlayheadB).Visibility = Visibility.Collapsed;
                var path = deck == "A" ? RadioEngineService.Instance.MetaA.FilePath : RadioEngineService.Instance.MetaB.FilePath;
                ComputeAndDrawWaveformAsync(deck, path);
            });
        }

        private void OnBpmEstimated(string deck, string bpm)
        {
            Dispatcher.Invoke(() => (deck == "A" ? TxtBpmA : TxtBpmB).Text = bpm);
        }

        private void OnStatsRefreshed()
        {
            Dispatcher.InvokeAsync(() => BadgeLiveStatus.Visibility = AppState.IsOnAir ? Visibility.Visible : Visibility.Collapsed);
        }

        private void BtnLoadA_Click(object sender, RoutedEventArgs e) => LoadDeck("A");

        private void BtnCueA_Click(object sender, RoutedEventArgs e) => DoCue("A");
        private void BtnCueB_Click(object sender, RoutedEventArgs e) => DoCue("B");

        private void DoCue(string deck)
        {
            var svc = deck == "A" ? _deckA : _deckB;
            // With nothing loaded, the cue button does nothing.
            if (svc.Duration == TimeSpan.Zero) return;

            // While playing, CUE seeks back to the cue point, or to 0 when none is set, pauses,
            // and stops the timer. The target is then stored, so the first press on a deck with no
            // cue sets the cue at 0. ApplyDeckVolumes runs after the pause so the engine
            // recomputes its volumes for the changed deck state.
            if (svc.IsPlaying)
            {
                // Return to the cue point (or start) and pause
                var target = (deck == "A" ? _cuePosA : _cuePosB) ?? TimeSpan.Zero;
                svc.Seek(target);
                svc.Pause();
                (deck == "A" ? IcoPlayA : IcoPlayB).Text = "▶";
                (deck == "A" ? _timerA : _timerB).Stop();
                RadioEngineService.Instance.ApplyDeckVolumes();
                if (deck == "A") _cuePosA = target; else _cuePosB = target;
            }
            else
            {
                // Paused: jump back if already at the cue, otherwise set a new cue here
                var cue = deck == "A" ? _cuePosA : _cuePosB;
                // Within 300 ms of the cue the press only re-seeks: with a cue at 10.0 s, a
                // position of 10.2 s differs by 200 ms and jumps back to 10.0 s, while a position
                // of 12 s sets a new cue at 12 s.
                if (cue is TimeSpan c && Math.Abs((svc.Position - c).TotalMilliseconds) < 300)
                    svc.Seek(c);
                else if (deck == "A")
                    _cuePosA = svc.Position;
                else
                    _cuePosB = svc.Position;
            }
            UpdateDeckDisplay(deck);
        }

        private void EqKnob_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The band comes from the knob's Tag; a sender without a string Tag is ignored, and
            // the wheel event stays unhandled.
            if (sender is not FrameworkElement { Tag: string band }) return;

            // Each wheel event moves one dB whatever the size of Delta, and values stay within ±12
            // dB.
            float step = e.Delta > 0 ? 1f : -1f;
            switch (band)
            {
                case "HIGH":
                    _eqHigh = Math.Clamp(_eqHigh + step, -12f, 12f);
                    UpdateEqKnob(KnobHighGrid, RotHigh, TxtEqHigh, _eqHigh, "HIGH");
                    break;
                case "MID":
                    _eqMid = Math.Clamp(_eqMid + step, -12f, 12f);
                    UpdateEqKnob(KnobMidGrid, RotMid, TxtEqMid, _eqMid, "MID");
                    break;
                case "LOW":
                    _eqLow = Math.Clamp(_eqLow + step, -12f, 12f);
                    UpdateEqKnob(KnobLowGrid, RotLow, TxtEqLow, _eqLow, "LOW");
                    break;
            }
            // All three bands are sent on every event; an unknown Tag changes nothing but still
            // resends the current values.
            RadioEngineService.Instance.SetMasterEq(_eqHigh, _eqMid, _eqLow);
            e.Handled = true;
        }

        private static void UpdateEqKnob(FrameworkElement knob, RotateTransform rot, TextBlock label, float db, string band)
        {
            // ±12 dB maps onto ±135° of knob rotation, so +6 dB gives 67.5° and 0 dB gives
            // upright.
            rot.Angle = db / 12.0 * 135.0;
            string text = $"{(db >= 0 ? "+" : "")}{db:0} dB";
            label.Text = text;
            knob.ToolTip = band + " EQ: " + text + " — Rueda del ratón para ajustar";
        }

        private void KnobMaster_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Steps of 3 % per wheel event, clamped to 0–100. The knob angle runs from −135° at 0
            // % to +135° at 100 %, so 50 % sits at 0°.
            _masterVol = Math.Clamp(_masterVol + (e.Delta > 0 ? 3f : -3f), 0f, 100f);
            RotMaster.Angle = _masterVol / 100.0 * 270.0 - 135.0;
            TxtMasterVol.Text = $"{(int)_masterVol}%";
            KnobMasterGrid.ToolTip = $"MASTER: {(int)_masterVol}% — Rueda del ratón para ajustar";
            RadioEngineService.Instance.MasterVolume = _masterVol / 100f;
            e.Handled = true;
        }

        private void BtnMicToggle_Click(object sender, RoutedEventArgs e)
        {
            _micPanelOpen = !_micPanelOpen;
            MicPanel.Visibility = _micPanelOpen ? Visibility.Visible : Visibility.Collapsed;
            // The device list is refreshed only when the panel opens, not when it closes.
            if (_micPanelOpen) RefreshMicDevices();
        }
    }
}
