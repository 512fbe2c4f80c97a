/*
 * Plays a queue of local video files in an on-screen MediaElement and, while connected,
 * republishes the current file to an RTMP server through an FFmpeg child process. The queue index
 * drives both outputs: PlayCurrent loads the preview and restarts FFmpeg, and the preview's
 * MediaEnded advances the index, so the preview decides when the stream moves on.
 * BuildTvFfmpegArgs turns the shared AppSettings (image layers, webcam, ticker) plus the
 * microphone and commercial state into a single FFmpeg command. When the microphone or commercials
 * are involved, the nested FileAudioMicMixer writes mixed PCM into FFmpeg's stdin. The overlay
 * editor changes the same settings objects in place, as fractions of the frame, so the canvas
 * preview and the FFmpeg filter chain read the same coordinates. Subscriptions to singleton
 * services are made in the constructor and removed on Unloaded, which also stops FFmpeg and the
 * timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using Microsoft.Win32;
using Serilog;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Brushes    = System.Windows.Media.Brushes;
using Color      = System.Windows.Media.Color;
using Colors     = System.Windows.Media.Colors;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using VB         = System.Windows.Visibility;

namespace StreamBoss.Views.TvVideo
{
    public partial class TvVideoView : UserControl
    {
        // ── Estado ────────────────────────────────────────────────────────────
        private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Both timers tick on the UI dispatcher. The one-second timer counts the on-air clock
        /// shown while connected. This 400 ms timer refreshes the preview's position text and
        /// progress bar and is started and stopped together with preview playback.
        /// </summary>
        private readonly DispatcherTimer _posTimer  = new() { Interval = TimeSpan.FromMilliseconds(400) };

        /// <summary>
        /// True from the moment the user switches the transmission on until they switch it off. It
        /// stays true when FFmpeg exits or the queue runs out. The FFmpeg exit watcher and the
        /// reconnect task both check it before they touch the stream.
        /// </summary>
        private bool   _isConnected;
        /// <summary>
        /// Records which of the two key fields is showing: true for the plain TextBox, false for
        /// the PasswordBox.
        /// </summary>
        private bool   _keyVisible;
        /// <summary>
        /// Advanced by one second per tick of _liveTimer and reset to zero on each connect, so it
        /// counts ticks rather than measuring wall-clock time.
        /// </summary>
        private TimeSpan _liveTime;
        private string  _tvTab = "PLAYLIST";

        // Reproducción
        private bool _tvPlaying;
        /// <summary>
        /// Playback order for both the preview and the stream. Items are records whose Duration
        /// starts at zero and is filled in once the media opens.
        /// </summary>
        private readonly List<VideoQueueItem> _queue = new();
        /// <summary>
        /// -1 means no item is current. Otherwise it is an index into _queue, which PlayCurrent,
        /// RemoveFromQueue and the transport buttons keep in range or reset to -1.
        /// </summary>
        private int  _currentQueueIdx = -1;

        // FFmpeg
        private Process? _ffmpegProcess;
        /// <summary>
        /// Set only while an FFmpeg process that was started with needsMixer is running.
        /// StopLibVlcStream disposes it before killing the process.
        /// </summary>
        private FileAudioMicMixer? _audioMixer;
        /// <summary>
        /// StopLibVlcStream stores the process it is about to kill here. The exit watcher compares
        /// against it to tell a deliberate stop from an unexpected exit.
        /// </summary>
        private Process? _lastIntentionalKill;
        /// <summary>
        /// Cancels the pending delayed reconnect. It is replaced each time ScheduleTvReconnect runs
        /// and is cancelled on every toggle, stop and unload.
        /// </summary>
        private CancellationTokenSource? _tvReconnectCts;
        /// <summary>
        /// Index into the backoff delay table. It goes back to 0 on a manual connect or disconnect
        /// and when FFmpeg first reports frame progress.
        /// </summary>
        private int _tvReconnectAttempt;
        /// <summary>
        /// Created on the first webcam frame, then overwritten in place for every later frame.
        /// </summary>
        private WriteableBitmap? _webcamBitmap;
        /// <summary>
        /// The device names from the last enumeration. The combo box can also hold placeholder
        /// strings, so this list is what tells a real camera apart from a placeholder.
        /// </summary>
        private List<string> _webcamDeviceNames = new();
        /// <summary>
        /// Maps each TvImageLayer.Id to the Image element that shows it on LayersCanvas, so redraws
        /// reuse elements instead of recreating them.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Controls.Image> _layerImageElements = new();

        /// <summary>
        /// True while a jingle or spot is previewed in the player in place of the current queue
        /// item. It changes what MediaOpened, MediaEnded and MediaFailed do.
        /// </summary>
        private bool _clipPreviewActive = false;
        /// <summary>
        /// Preview position saved when the first clip preview starts, so playback can return to the
        /// queue video at the same point.
        /// </summary>
        private TimeSpan _clipResumePos;

        // Comerciales
        private readonly List<string> _commercialQueue = new();

        /// <summary>
        /// Sets up timers, settings-backed fields and service subscriptions. Every handler attached
        /// here to a singleton service is detached again in the Unloaded handler.
        /// </summary>
        public TvVideoView()
        {
            InitializeComponent();

            // The saved URL and key seed the credential fields. ToggleConnection writes both back
            // to the settings on each connect or disconnect.
            var cfg = AppSettingsService.Instance.Current;
            TxtRtmpUrl.Text       = !string.IsNullOrWhiteSpace(cfg.CustomRtmpUrl)
                                    ? cfg.CustomRtmpUrl
                                    : "rtmp://stream.tvhost.example/live";
            PwdStreamKey.Password = cfg.CustomRtmpKey;

            _liveTimer.Tick += (_, _) =>
            {
                // Each tick adds exactly one second, so the clock shows the number of ticks since
                // connect in hh:mm:ss form.
                _liveTime += TimeSpan.FromSeconds(1);
                TxtLiveTime.Text = _liveTime.ToString(@"hh\:mm\:ss");
            };

            _posTimer.Tick += (_, _) =>
            {
                // NaturalDuration has no TimeSpan until the media has opened, so ticks before that
                // leave the display unchanged.
                if (!TvMediaPlayer.NaturalDuration.HasTimeSpan) return;
                var pos = TvMediaPlayer.Position;
                var dur = TvMediaPlayer.NaturalDuration.TimeSpan;
                TxtNowVideoTime.Text         = $"{FormatTime(pos)} / {FormatTime(dur)}";
                // The progress bar holds a percentage: 30 s into a 120 s video gives 25. A zero
                // duration gives 0 instead of a division by zero.
                PbVideoProgress.Value = dur.TotalSeconds > 0
                    ? pos.TotalSeconds / dur.TotalSeconds * 100 : 0;
            };

            // These services can raise events from any thread, so each handler below moves its UI
            // work onto the Dispatcher.
            AppState.StatsRefreshed       += OnStatsRefreshed;
            AppState.DeckLoadRequested    += OnDeckLoadRequested;
            JinglesCommercialsService.Instance.Changed += OnJinglesCommercialsChanged;
            RenderQueue();
            RenderCommercials();
            RenderTvJingles();
            RenderTvSpots();

            // Mic row en el card de credenciales (espejo del panel Live)
            RefreshMicIcon();
            // Peak values drive the small VU bar, and ActiveChanged keeps the icon in step when
            // the microphone is switched somewhere else in the app.
            MicrophoneService.Instance.PeakAvailable  += OnTvMicPeak;
            MicrophoneService.Instance.ActiveChanged  += OnTvMicActiveChanged;

            // Migration and overlay loading run before ApplyOverlayVisuals, so the first canvas
            // render already includes any converted watermark layer.
            LoadOverlaySettings();
            ApplyOverlayVisuals();
            TvGraphicsService.Instance.StateChanged += OnTvGraphicsStateChanged;
            TvGraphicsService.Instance.FrameAvailable += OnTvWebcamFrame;
            AppState.TvCommercialChanged += OnTvCommercialChanged;

            // The services are singletons that outlive this view, so each subscription made above
            // is removed here. The handler also cancels a pending reconnect, kills FFmpeg and
            // stops the preview and timers.
            Unloaded += (_, _) =>
            {
                AppState.StatsRefreshed    -= OnStatsRefreshed;
                AppState.DeckLoadRequested -= OnDeckLoadRequested;
                AppState.TvCommercialChanged -= OnTvCommercialChanged;
                JinglesCommercialsService.Instance.Changed -= OnJinglesCommercialsChanged;
                MicrophoneService.Instance.PeakAvailable  -= OnTvMicPeak;
                MicrophoneService.Instance.ActiveChanged  -= OnTvMicActiveChanged;
                TvGraphicsService.Instance.StateChanged -= OnTvGraphicsStateChanged;
                TvGraphicsService.Instance.FrameAvailable -= OnTvWebcamFrame;
                StopTickerAnimation();
                _tvReconnectCts?.Cancel();
                StopLibVlcStream();
                TvMediaPlayer.Stop();
                TvMediaPlayer.Source = null;
                _liveTimer.Stop();
                _posTimer.Stop();
            };
        }

        /// <summary>
        /// Rewrites the banner text file that the FFmpeg drawtext filter re-reads because of
        /// reload=1. The on-air banner therefore follows commercials starting and stopping without
        /// restarting FFmpeg. The event arguments are ignored, and the text is rebuilt from
        /// AppState and the scheduler.
        /// </summary>
        private void OnTvCommercialChanged(string name, bool playing) =>
            WriteCommercialBannerFile(BuildCommercialBannerText());

        /// <summary>
        /// Rebuilds both clip lists on the dispatcher, because the service may raise Changed from
        /// another thread.
        /// </summary>
        private void OnJinglesCommercialsChanged() =>
            Dispatcher.InvokeAsync(() => { RenderTvJingles(); RenderTvSpots(); });

        private void BtnTvMic_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the shared microphone. Activation uses the preferred device index that
            // MicrophoneService resolves, not a device picked in this view.
            if (MicrophoneService.Instance.IsActive)
                MicrophoneService.Instance.Deactivate();
            else
                MicrophoneService.Instance.Activate(MicrophoneService.ResolvePreferredDeviceIndex());
            RefreshMicIcon();
        }
        private void OnTvMicActiveChanged(bool active) =>
            Dispatcher.InvokeAsync(RefreshMicIcon);
        private void RefreshMicIcon()
        {
            // The icon brush reflects the on/off state. When the microphone is off, the VU bar is
            // set to zero width so it does not keep showing the last peak.
            bool on = MicrophoneService.Instance.IsActive;
            IcoTvMic.Foreground = new System.Windows.Media.SolidColorBrush(
                on ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0xEF, 0x44, 0x44));
            if (!on) TvMicVuFill.Width = 0;
        }
        private void OnTvMicPeak(float peak) =>
            Dispatcher.InvokeAsync(() => TvMicVuFill.Width = Math.Clamp(peak, 0f, 1f) * 26);

        // ── Overlays (webcam + ticker) ───────────────────────────────────────
        private void LoadOverlaySettings()
        {
            // Migration runs first, so the layer list and canvas built below already contain a
            // converted legacy watermark.
            var s = AppSettingsService.Instance.Current;
            MigrateLegacyOverlaySettings(s);
            CboWebcamDevice.Items.Clear();
            // Placeholder mientras se enumeran las cámaras
            // — la enumeración puede tardar segundos y congela la UI si
            // corre en el hilo principal, así que va en background.
            CboWebcamDevice.Items.Add("Buscando cámaras...");
            // The combo box stays disabled with the placeholder until LoadWebcamDevicesAsync
            // replaces its items.
            CboWebcamDevice.SelectedIndex = 0;
            CboWebcamDevice.IsEnabled = false;
            // Not awaited, so the constructor carries on. The async method completes later on the
            // UI thread and fills the combo box.
            LoadWebcamDevicesAsync(s.WebcamDeviceName);
            // The checkbox mirrors the service's live camera state, not a saved flag, so it shows
            // whether a camera is actually running.
            ToggleWebcam.IsChecked = TvGraphicsService.Instance.WebcamOn;
            RenderImageLayersList();
            ToggleTicker.IsChecked = s.TickerEnabled;
            TxtTickerText.Text     = s.TickerText;
            // Selects the speed item whose Tag matches the saved value, such as "Slow" or "Fast".
            // An unknown value leaves the current selection as it is.
            SelectComboByTag(CboTickerSpeed, s.TickerSpeed);
        }

        // Convierte el watermark viejo (WatermarkPath/Opacity/Scale/Position) en una TvImageLayer
        // equivalente — solo si TvImageLayers todavía está vacío y el watermark sigue activo.
        private static void MigrateLegacyOverlaySettings(AppSettings s)
        {
            // The migration runs only once, while the layer list is still empty. After that an
            // existing layer list always wins over the legacy fields.
            if (s.TvImageLayers.Count > 0) return;
            if (!s.WatermarkEnabled || string.IsNullOrWhiteSpace(s.WatermarkPath)
                || !File.Exists(s.WatermarkPath)) return;

            // Places the square watermark 0.02 from the chosen corner. For example, BottomRight
            // with scale 0.2 gives x = y = 1 − 0.2 − 0.02 = 0.78, and TopLeft gives x = y = 0.02.
            double x = s.WatermarkPosition is "TopLeft" or "BottomLeft"
                ? 0.02 : 1.0 - s.WatermarkScale - 0.02;
            double y = s.WatermarkPosition is "TopLeft" or "TopRight"
                ? 0.02 : 1.0 - s.WatermarkScale - 0.02;

            s.TvImageLayers.Add(new TvImageLayer
            {
                Name     = Path.GetFileNameWithoutExtension(s.WatermarkPath),
                FilePath = s.WatermarkPath,
                Opacity  = s.WatermarkOpacity,
                X        = x, Y = y,
                Width    = s.WatermarkScale, Height = s.WatermarkScale,
            });
            // Saved at once, so the next load finds a non-empty layer list and skips the
            // migration.
            AppSettingsService.Instance.Save();
        }

        private async Task LoadWebcamDevicesAsync(string preferredDevice)
        {
            List<string> devices;
            // Device enumeration runs on the thread pool, and the await resumes on the UI thread,
            // where the combo box can be changed. Any exception is logged and treated as an empty
            // device list.
            try { devices = await Task.Run(TvGraphicsService.GetWebcamDevices); }
            catch (Exception ex)
            {
                Log.Warning(ex, "TvVideoView: fallo enumerando cámaras");
                devices = new();
            }

            // Stored before the combo box is filled, because ToggleWebcam_Click accepts only names
            // found in this list.
            _webcamDeviceNames = devices;
            CboWebcamDevice.Items.Clear();
            CboWebcamDevice.IsEnabled = true;

            // With no cameras the combo box shows a message string and stays disabled. That string
            // is not in _webcamDeviceNames, so the webcam toggle rejects it.
            if (devices.Count == 0)
            {
                CboWebcamDevice.Items.Add("No se detectó ninguna cámara");
                CboWebcamDevice.SelectedIndex = 0;
                CboWebcamDevice.IsEnabled = false;
                return;
            }

            foreach (var d in devices) CboWebcamDevice.Items.Add(d);
            // Selects the saved device when it is still connected, and the first camera found
            // otherwise.
            CboWebcamDevice.SelectedItem = !string.IsNullOrEmpty(preferredDevice) && devices.Contains(preferredDevice)
                ? preferredDevice : devices[0];
        }

        /// <summary>
        /// The service can change the camera state on its own, so the checkbox and canvas are
        /// refreshed from it on the dispatcher.
        /// </summary>
        private void OnTvGraphicsStateChanged() => Dispatcher.InvokeAsync(() =>
        {
            ToggleWebcam.IsChecked = TvGraphicsService.Instance.WebcamOn;
            ApplyOverlayVisuals();
        });

        /// <summary>
        /// Frames are 320x180 BGRA, so the stride is 320 × 4 = 1280 bytes and a full frame is
        /// 230400 bytes. The copy into the bitmap is queued on the UI thread, and the bitmap is
        /// built on the first frame only.
        /// </summary>
        private void OnTvWebcamFrame(byte[] frame) => Dispatcher.BeginInvoke(() =>
        {
            if (_webcamBitmap is null)
            {
                _webcamBitmap = new WriteableBitmap(
                    320, 180, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null);
                TvWebcamImage.Source = _webcamBitmap;
            }
            _webcamBitmap.WritePixels(
                new System.Windows.Int32Rect(0, 0, 320, 180),
                frame, 1280, 0);
        });

        /// <summary>
        /// Brings the canvas preview in line with the settings: webcam visibility and placement,
        /// layer images, the selection frame and the ticker. It runs on graphics state changes and
        /// on every canvas resize, and it restarts the ticker animation each time it is called.
        /// </summary>
        private void ApplyOverlayVisuals()
        {
            var s = AppSettingsService.Instance.Current;

            if (TvGraphicsService.Instance.WebcamOn)
            {
                TvWebcamImage.Visibility = VB.Visible;
                // The webcam uses the same fractional coordinates that BuildTvFfmpegArgs passes to
                // its overlay filter.
                PositionLayerElement(TvWebcamImage, s.WebcamX, s.WebcamY, s.WebcamWidth, s.WebcamHeight);
            }
            else
            {
                TvWebcamImage.Visibility = VB.Collapsed;
            }

            // Layers are redrawn before the selection checks below, which read the same settings
            // list.
            RenderImageLayersOnCanvas();

            // Si la capa seleccionada dejó de existir (se la quitaron), des-seleccionar.
            if (_selectedLayerId is not null
                && s.TvImageLayers.All(l => l.Id != _selectedLayerId))
                SelectLayerForEditing(null, false);
            // The webcam selection frame is dropped once the camera is off, since there is nothing
            // left to drag.
            if (_selectedIsWebcam && !TvGraphicsService.Instance.WebcamOn)
                SelectLayerForEditing(null, false);

            // Repositions the selection frame after the layer and webcam elements have moved.
            UpdateSelectionAdornerPosition();

            // Ticker
            if (s.TickerEnabled && !string.IsNullOrWhiteSpace(s.TickerText))
            {
                // Uses the same enabled-and-not-blank condition as tickerActive in
                // BuildTvFfmpegArgs, so the preview shows the ticker exactly when the stream draws
                // it. Colors that fail to parse fall back to fixed defaults.
                BorderTicker.Visibility = VB.Visible;
                BorderTicker.Background = new System.Windows.Media.SolidColorBrush(ParseColorSafe(s.TickerBgColor, Color.FromArgb(0xCC, 0, 0, 0)));
                TxtTicker.Text = s.TickerText;
                TxtTicker.Foreground = new System.Windows.Media.SolidColorBrush(ParseColorSafe(s.TickerTextColor, Colors.White));
                StartTickerAnimation(s.TickerSpeed);
            }
            else
            {
                BorderTicker.Visibility = VB.Collapsed;
                StopTickerAnimation();
            }
        }

        /// <summary>
        /// Runs at Loaded priority, so layout has measured TxtTicker and BorderTicker before their
        /// ActualWidth values are read.
        /// </summary>
        private void StartTickerAnimation(string speed) => Dispatcher.InvokeAsync(() =>
        {
            // Falls back to a 50 px text width and an 800 px border when layout has not produced
            // sizes yet.
            double textWidth = Math.Max(TxtTicker.ActualWidth, 50);
            double borderWidth = BorderTicker.ActualWidth > 0 ? BorderTicker.ActualWidth : 800;
            // Uses the same speed table as the FFmpeg drawtext expression: Slow 60, Fast 180,
            // anything else 110 pixels per second.
            double pixelsPerSecond = speed switch { "Slow" => 60, "Fast" => 180, _ => 110 };
            // The text travels from the right edge until it has fully left on the left side. For
            // example, 400 px of text on an 800 px border at 110 px/s takes 1200 / 110 ≈ 10.9 s.
            // The duration is never shorter than 3 s.
            double durationSec = Math.Max((textWidth + borderWidth) / pixelsPerSecond, 3);

            var anim = new System.Windows.Media.Animation.DoubleAnimation(borderWidth, -textWidth, TimeSpan.FromSeconds(durationSec))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // Calling BeginAnimation on the same property replaces the previous animation, so
            // repeated calls restart the scroll instead of stacking animations.
            TickerTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        },
        System.Windows.Threading.DispatcherPriority.Loaded);

        /// <summary>
        /// Passing null removes the running animation from TranslateTransform.X.
        /// </summary>
        private void StopTickerAnimation() =>
            TickerTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);

        /// <summary>
        /// Any exception from ColorConverter, including one for an invalid string, returns the
        /// fallback color.
        /// </summary>
        private static Color ParseColorSafe(string hex, Color fallback)
        {
            try { return (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch { return fallback; }
        }

        // Posiciona un elemento sobre el Canvas (fracciones 0-1 -> pixeles reales).
        private void PositionLayerElement(System.Windows.FrameworkElement el, double x, double y, double w, double h)
        {
            // Converts fractions to pixels: on a 1000x500 canvas, x = 0.78 and w = 0.2 give Left =
            // 780 and Width = 200. Before layout, when ActualWidth or ActualHeight is 0, the
            // element is left untouched; the SizeChanged handler places it later.
            double cw = LayersCanvas.ActualWidth, ch = LayersCanvas.ActualHeight;
            if (cw <= 0 || ch <= 0) return;
            Canvas.SetLeft(el, x * cw);
            Canvas.SetTop(el, y * ch);
            el.Width = w * cw;
            el.Height = h * ch;
        }

        /// <summary>
        /// Fractions are relative to the canvas size, so every resize has to recompute pixel
        /// positions.
        /// </summary>
        private void LayersCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyOverlayVisuals();

        // ── Manejo de capas de imagen ────────────────────────────────────────
        private void RenderImageLayersList()
        {
            // Rebuilds the side list from scratch. It runs after every add, remove, move,
            // visibility toggle and selection change.
            var s = AppSettingsService.Instance.Current;
            PanelImageLayers.Children.Clear();
            if (s.TvImageLayers.Count == 0)
            {
                // TxtImageLayersEmpty is a named element that Clear also removes, so it is added
                // back as the only child when there are no layers.
                PanelImageLayers.Children.Add(TxtImageLayersEmpty);
                return;
            }
            foreach (var layer in s.TvImageLayers)
                PanelImageLayers.Children.Add(BuildLayerRow(layer));
        }

        private Border BuildLayerRow(TvImageLayer layer)
        {
            // The row highlight comes from _selectedLayerId, so rebuilding the list after a
            // selection change moves the highlight.
            bool selected = _selectedLayerId == layer.Id;
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding      = new Thickness(8, 6, 6, 6),
                Margin       = new Thickness(0, 0, 0, 4),
                Background   = selected
                    ? (Application.Current.TryFindResource("BrAccentGlow2") as System.Windows.Media.Brush) ?? Brushes.Transparent
                    : (Application.Current.TryFindResource("BrCardHover")   as System.Windows.Media.Brush) ?? Brushes.Transparent,
                BorderBrush  = (Application.Current.TryFindResource(selected ? "BrAccent" : "BrBorder") as System.Windows.Media.Brush) ?? Brushes.Gray,
                BorderThickness = new Thickness(1),
                Cursor       = System.Windows.Input.Cursors.Hand,
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text = layer.Name, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Application.Current.TryFindResource("BrText") as System.Windows.Media.Brush) ?? Brushes.White,
            };
            Grid.SetColumn(name, 0);

            // The glyph shows the current visibility. The closure flips the flag on the settings
            // object itself, then saves and rebuilds.
            var visBtn = MakeLayerIconButton(layer.Visible ? "\uE7B3" : "\uE7B8", "Mostrar/ocultar");
            visBtn.Click += (_, _) => { layer.Visible = !layer.Visible; SaveLayersAndRefresh(); };
            Grid.SetColumn(visBtn, 1);

            var upBtn = MakeLayerIconButton("\uE70E", "Subir (adelante)");
            // -1 moves the layer toward index 0, which both the canvas and the FFmpeg chain draw
            // on top.
            upBtn.Click += (_, _) => MoveLayer(layer, -1);
            Grid.SetColumn(upBtn, 2);

            var downBtn = MakeLayerIconButton("\uE70D", "Bajar (atrás)");
            downBtn.Click += (_, _) => MoveLayer(layer, +1);
            Grid.SetColumn(downBtn, 3);

            var delBtn = MakeLayerIconButton("\uE74D", "Quitar");
            delBtn.Click += (_, _) =>
            {
                // The layer object is removed by reference from the live settings list. Its canvas
                // Image is dropped the next time RenderImageLayersOnCanvas runs.
                AppSettingsService.Instance.Current.TvImageLayers.Remove(layer);
                if (_selectedLayerId == layer.Id) SelectLayerForEditing(null, false);
                SaveLayersAndRefresh();
            };
            Grid.SetColumn(delBtn, 4);

            grid.Children.Add(name);
            grid.Children.Add(visBtn);
            grid.Children.Add(upBtn);
            grid.Children.Add(downBtn);
            grid.Children.Add(delBtn);
            row.Child = grid;

            // Clic en el nombre/fila (no en los botones) → seleccionar para editar drag/resize.
            row.MouseLeftButtonDown += (_, e) =>
            {
                // si el clic cayó en alguno de los botones, NO re-seleccionamos
                if (e.OriginalSource is DependencyObject d && FindAncestorButton(d) is not null) return;
                // SelectLayerForEditing rebuilds the list, so this row is replaced by a
                // highlighted copy.
                SelectLayerForEditing(layer.Id);
            };

            return row;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. A Button found on the way means the
        /// click belongs to one of the row's buttons and must not select the row.
        /// </summary>
        private static Button? FindAncestorButton(DependencyObject? d)
        {
            while (d is not null)
            {
                if (d is Button b) return b;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        private static Button MakeLayerIconButton(string glyph, string tooltip) => new()
        {
            Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11 },
            Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(2, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = (Application.Current.TryFindResource("BrTextMuted") as System.Windows.Media.Brush) ?? Brushes.Gray,
            ToolTip = tooltip, Cursor = System.Windows.Input.Cursors.Hand,
        };

        /// <summary>
        /// Swaps the layer with its neighbour. For example, [A, B, C] with B moved by -1 becomes
        /// [B, A, C], and B is then drawn above A. A move past either end, or a layer not in the
        /// list, does nothing.
        /// </summary>
        private void MoveLayer(TvImageLayer layer, int direction)
        {
            var list = AppSettingsService.Instance.Current.TvImageLayers;
            int from = list.IndexOf(layer);
            int to = from + direction;
            if (from < 0 || to < 0 || to >= list.Count) return;
            (list[from], list[to]) = (list[to], list[from]);
            SaveLayersAndRefresh();
        }

        /// <summary>
        /// Persists the settings, rebuilds the side list, then tells the graphics service that the
        /// configuration changed.
        /// </summary>
        private void SaveLayersAndRefresh()
        {
            AppSettingsService.Instance.Save();
            RenderImageLayersList();
            TvGraphicsService.Instance.NotifyConfigChanged();
        }

        private void BtnAddImageLayer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Agregar capa de imagen", Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Todos|*.*" };
            if (dlg.ShowDialog() != true) return;

            var s = AppSettingsService.Instance.Current;
            // cascada — varios PNG recién agregados quedan sin superponerse exactos
            double offset = 0.02 * (s.TvImageLayers.Count % 6);
            var layer = new TvImageLayer
            {
                Name     = Path.GetFileNameWithoutExtension(dlg.FileName),
                FilePath = dlg.FileName,
                X = 0.04 + offset, Y = 0.04 + offset,
            };
            s.TvImageLayers.Add(layer);
            SaveLayersAndRefresh();
            // The new layer is selected right away, so its frame and resize handle appear on the
            // canvas.
            SelectLayerForEditing(layer.Id);   // queda lista para acomodar/redimensionar ya mismo
        }

        // ── Selección + drag/resize (overlays editables en Canvas) ──────────
        private string? _selectedLayerId;
        /// <summary>
        /// True only when the webcam, not an image layer, is the selection. SelectLayerForEditing
        /// guarantees that the two never both hold at once.
        /// </summary>
        private bool _selectedIsWebcam;
        /// <summary>
        /// Non-null only between a mouse-down on the frame or the handle and the matching mouse-up.
        /// Both the move and the resize gestures share it.
        /// </summary>
        private Point? _dragStartMouse;
        /// <summary>
        /// The selection's fractional position and size at the start of the gesture, so each move
        /// is computed from the start rather than added up step by step.
        /// </summary>
        private double _dragStartX, _dragStartY, _dragStartW, _dragStartH;

        private void SelectLayerForEditing(string? layerId, bool isWebcam = false)
        {
            _selectedLayerId = layerId;
            // isWebcam counts only when no layer id is given, so passing a layer id always clears
            // the webcam selection.
            _selectedIsWebcam = isWebcam && layerId is null;
            RenderImageLayersList();      // resalta la fila seleccionada
            UpdateSelectionAdornerPosition();
        }

        private TvImageLayer? FindSelectedLayer() =>
            _selectedLayerId is null ? null
            : AppSettingsService.Instance.Current.TvImageLayers.FirstOrDefault(l => l.Id == _selectedLayerId);

        /// <summary>
        /// Places the selection frame and its bottom-right resize handle over the selected webcam
        /// or layer, or hides both when nothing is selected.
        /// </summary>
        private void UpdateSelectionAdornerPosition()
        {
            var s = AppSettingsService.Instance.Current;
            double x, y, w, h; bool visible;
            if (_selectedIsWebcam && TvGraphicsService.Instance.WebcamOn)
            {
                x = s.WebcamX; y = s.WebcamY; w = s.WebcamWidth; h = s.WebcamHeight; visible = true;
            }
            else
            {
                var layer = FindSelectedLayer();
                // A layer id that no longer matches any layer hides the frame rather than leaving
                // it at a stale position.
                if (layer is null) { visible = false; x = y = w = h = 0; }
                else { x = layer.X; y = layer.Y; w = layer.Width; h = layer.Height; visible = true; }
            }

            // The frame and the handle share one visibility value.
            SelectionAdorner.Visibility = ResizeHandleBR.Visibility = visible ? VB.Visible : VB.Collapsed;
            if (!visible) return;

            double cw = LayersCanvas.ActualWidth, ch = LayersCanvas.ActualHeight;
            // Before layout the elements keep their previous position; ApplyOverlayVisuals calls
            // this again after a resize.
            if (cw <= 0 || ch <= 0) return;
            Canvas.SetLeft(SelectionAdorner, x * cw);
            Canvas.SetTop(SelectionAdorner, y * ch);
            SelectionAdorner.Width = w * cw;
            SelectionAdorner.Height = h * ch;
            // The handle is shifted 7 px up and left from the frame's bottom-right corner.
            Canvas.SetLeft(ResizeHandleBR, x * cw + w * cw - 7);
            Canvas.SetTop(ResizeHandleBR, y * ch + h * ch - 7);
            // asegurar que el adorno/handle queden ENCIMA de la imagen que encuadran
            Panel.SetZIndex(SelectionAdorner, 1000);
            Panel.SetZIndex(ResizeHandleBR, 1001);
        }

        private void SelectionBody_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The start point is taken in canvas coordinates, so later moves can be turned into
            // fractions of the canvas size.
            _dragStartMouse = e.GetPosition(LayersCanvas);
            (_dragStartX, _dragStartY) = GetSelectedXY();
            // Capturing the mouse keeps move and up events coming while the pointer runs outside
            // the frame during a fast drag. Setting Handled stops the click from reaching the
            // elements underneath.
            SelectionAdorner.CaptureMouse();
            e.Handled = true;
        }

        private void SelectionBody_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragStartMouse.HasValue || e.LeftButton != MouseButtonState.Pressed) return;
            double cw = LayersCanvas.ActualWidth, ch = LayersCanvas.ActualHeight;
            if (cw <= 0 || ch <= 0) return;

            var now = e.GetPosition(LayersCanvas);
            // Pixel movement is turned into a fraction of the canvas: 100 px on a 1000 px wide
            // canvas gives dx = 0.1.
            double dx = (now.X - _dragStartMouse.Value.X) / cw;
            double dy = (now.Y - _dragStartMouse.Value.Y) / ch;
            var (_, _, w, h) = GetSelectedRect();
            // Keeps the rectangle inside the frame. For example, start x = 0.85 with w = 0.2 and
            // dx = 0.1 clamps to 1 − 0.2 = 0.8. The Math.Max(0, …) keeps the upper bound from
            // going negative when w is above 1.
            double nx = Math.Clamp(_dragStartX + dx, 0, Math.Max(0, 1 - w));
            double ny = Math.Clamp(_dragStartY + dy, 0, Math.Max(0, 1 - h));
            // Moves change only the in-memory settings. Saving and notifying the graphics service
            // wait until mouse-up.
            SetSelectedXY(nx, ny);
            UpdateSelectionAdornerPosition();
        }

        private void Selection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends both the move and the resize gesture. The settings are saved and the graphics
            // service is notified once, when the gesture ends.
            if (!_dragStartMouse.HasValue) return;
            _dragStartMouse = null;
            (sender as UIElement)?.ReleaseMouseCapture();
            AppSettingsService.Instance.Save();
            TvGraphicsService.Instance.NotifyConfigChanged();
        }

        private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartMouse = e.GetPosition(LayersCanvas);
            var (_, _, w, h) = GetSelectedRect();
            // Only the starting size is recorded; the position stays fixed while the handle is
            // dragged.
            _dragStartW = w; _dragStartH = h;
            ResizeHandleBR.CaptureMouse();
            e.Handled = true;
        }

        private void ResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragStartMouse.HasValue || e.LeftButton != MouseButtonState.Pressed) return;
            double cw = LayersCanvas.ActualWidth, ch = LayersCanvas.ActualHeight;
            if (cw <= 0 || ch <= 0) return;

            var now = e.GetPosition(LayersCanvas);
            double dx = (now.X - _dragStartMouse.Value.X) / cw;
            double dy = (now.Y - _dragStartMouse.Value.Y) / ch;
            var (x, y, _, _) = GetSelectedRect();
            // The minimum size is 0.04, and the rectangle may not pass the right or bottom edge.
            // For example, w = 0.3 at x = 0.7 dragged 100 px right on a 1000 px canvas would give
            // 0.4 but clamps to 1 − 0.7 = 0.3.
            double nw = Math.Clamp(_dragStartW + dx, 0.04, 1 - x);
            double nh = Math.Clamp(_dragStartH + dy, 0.04, 1 - y);
            SetSelectedRect(x, y, nw, nh);
            UpdateSelectionAdornerPosition();
        }

        private (double x, double y) GetSelectedXY()
        {
            var (x, y, _, _) = GetSelectedRect();
            return (x, y);
        }

        /// <summary>
        /// Returns all zeros when no layer or webcam is selected, or when the selected id has no
        /// matching layer.
        /// </summary>
        private (double x, double y, double w, double h) GetSelectedRect()
        {
            var s = AppSettingsService.Instance.Current;
            if (_selectedIsWebcam) return (s.WebcamX, s.WebcamY, s.WebcamWidth, s.WebcamHeight);
            var layer = FindSelectedLayer();
            return layer is not null ? (layer.X, layer.Y, layer.Width, layer.Height) : (0, 0, 0, 0);
        }

        private void SetSelectedXY(double x, double y)
        {
            var (_, _, w, h) = GetSelectedRect();
            SetSelectedRect(x, y, w, h);
        }

        /// <summary>
        /// Writes straight into the shared settings objects. The webcam uses the flat Webcam*
        /// fields, and layers update the TvImageLayer instance found by id.
        /// </summary>
        private void SetSelectedRect(double x, double y, double w, double h)
        {
            var s = AppSettingsService.Instance.Current;
            if (_selectedIsWebcam)
            {
                s.WebcamX = x; s.WebcamY = y; s.WebcamWidth = w; s.WebcamHeight = h;
                return;
            }
            var layer = FindSelectedLayer();
            if (layer is null) return;
            layer.X = x; layer.Y = y; layer.Width = w; layer.Height = h;
        }

        // Dibuja/actualiza los Images de cada capa en el Canvas (sin rebuild completo cada tick)
        private void RenderImageLayersOnCanvas()
        {
            // Keeps the canvas Image elements in step with the settings list without rebuilding
            // the whole canvas on each call.
            var s = AppSettingsService.Instance.Current;
            var currentIds = s.TvImageLayers.Select(l => l.Id).ToHashSet();

            // ToList takes a snapshot of the ids, because the loop removes entries from the same
            // dictionary.
            foreach (var gone in _layerImageElements.Keys.Where(id => !currentIds.Contains(id)).ToList())
            {
                LayersCanvas.Children.Remove(_layerImageElements[gone]);
                _layerImageElements.Remove(gone);
            }

            // La webcam se saca del canvas y se vuelve a agregar al final, encima de las capas.
            LayersCanvas.Children.Remove(TvWebcamImage);

            // Each layer is inserted at index 0 in list order, so the last layer in the list ends
            // up lowest and the first ends up highest. This matches the reversed overlay loop in
            // BuildTvFfmpegArgs.
            foreach (var layer in s.TvImageLayers)
            {
                if (!_layerImageElements.TryGetValue(layer.Id, out var img))
                {
                    img = new System.Windows.Controls.Image { IsHitTestVisible = false, Stretch = System.Windows.Media.Stretch.Fill };
                    _layerImageElements[layer.Id] = img;
                    // A new element is created for a layer id not seen before. It never takes
                    // mouse hits, so clicks reach the selection frame and the canvas.
                    LayersCanvas.Children.Insert(0, img);
                }
                else
                {
                    LayersCanvas.Children.Remove(img);
                    // An existing element is moved to index 0 as well, so reordering the list
                    // reorders the canvas.
                    LayersCanvas.Children.Insert(0, img);  // re-insertar al principio del canvas, en el orden de la lista
                }

                // Hidden layers, missing paths and files that no longer exist stay as collapsed
                // elements instead of being removed, so they keep their place in the order.
                if (!layer.Visible || string.IsNullOrWhiteSpace(layer.FilePath) || !File.Exists(layer.FilePath))
                {
                    img.Visibility = VB.Collapsed;
                    continue;
                }

                try
                {
                    // The image is decoded again only when the element has no BitmapImage yet or
                    // its source path differs from the layer's path.
                    if (img.Source is not System.Windows.Media.Imaging.BitmapImage bmp || bmp.UriSource?.LocalPath != layer.FilePath)
                    {
                        bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the image file is not
                        // kept open by the element afterwards.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(layer.FilePath, UriKind.Absolute);
                        bmp.EndInit();
                        img.Source = bmp;
                    }
                    img.Opacity = layer.Opacity;
                    img.Visibility = VB.Visible;
                    PositionLayerElement(img, layer.X, layer.Y, layer.Width, layer.Height);
                }
                catch
                {
                    // An image that fails to load is hidden instead of stopping the redraw of the
                    // other layers.
                    img.Visibility = VB.Collapsed;
                }
            }

            // TvWebcamImage va como último hijo del canvas — encima de cualquier capa de imagen.
            // Queda FUERA de _layerImageElements para que no se limpie ni se confunda con una capa.
            LayersCanvas.Children.Add(TvWebcamImage);
        }

        /// <summary>
        /// Matches on the Tag string of ComboBoxItem entries. When nothing matches, the current
        /// selection is left as it is.
        /// </summary>
        private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, string tag)
        {
            foreach (var item in combo.Items)
                if (item is System.Windows.Controls.ComboBoxItem ci && ci.Tag?.ToString() == tag)
                { combo.SelectedItem = ci; return; }
        }

        private void ToggleWebcam_Click(object sender, RoutedEventArgs e)
        {
            var s = AppSettingsService.Instance.Current;
            if (ToggleWebcam.IsChecked == true)
            {
                // Rejects the placeholder strings and any stale selection that is not in the last
                // list of enumerated devices.
                if (CboWebcamDevice.SelectedItem is not string device || !_webcamDeviceNames.Contains(device))
                {
                    MessageBox.Show("Selecciona una cámara primero.");
                    ToggleWebcam.IsChecked = false;
                    return;
                }
                // On failure the service's LastError text is shown when present, and the toggle is
                // turned back off.
                if (!TvGraphicsService.Instance.StartWebcam(device))
                {
                    string detail = TvGraphicsService.Instance.LastError;
                    MessageBox.Show(string.IsNullOrWhiteSpace(detail)
                        ? "No se pudo iniciar la cámara. Verifica que no esté siendo usada por otra aplicación."
                        : $"No se pudo iniciar la cámara:\n\n{detail}\n\nVerifica que no esté siendo usada por otra aplicación (otro programa abierto, o una sesión anterior de StreamBoss que no cerró bien).",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ToggleWebcam.IsChecked = false;
                    return;
                }
                // The device name is saved only after the camera has started.
                s.WebcamDeviceName = device;
                AppSettingsService.Instance.Save();
                // La webcam aparece en su posición/tamaño guardados — márcala como
                // seleccionada para que quede visible su recuadro de borde/editar listo.
                SelectLayerForEditing(null, isWebcam: true);
            }
            else
            {
                // Unchecking stops the camera. The service's StateChanged event then refreshes the
                // checkbox and the canvas.
                TvGraphicsService.Instance.StopWebcam();
            }
        }

        // Vuelve a seleccionar la webcam (re-muestra su recuadro de borde para editar drag/resize).
        private void BtnEditWebcamPosition_Click(object sender, RoutedEventArgs e)
        {
            // Only a running camera can be selected for dragging, because its frame is positioned
            // only while WebcamOn is true.
            if (!TvGraphicsService.Instance.WebcamOn)
            {
                MessageBox.Show("Prendé la cámara primero.");
                return;
            }
            SelectLayerForEditing(null, isWebcam: true);
        }

        private void ToggleTicker_Click(object sender, RoutedEventArgs e)
        {
            var s = AppSettingsService.Instance.Current;
            // Refuses to enable an empty ticker, the same case that ApplyOverlayVisuals and the
            // FFmpeg arguments treat as off.
            if (ToggleTicker.IsChecked == true && string.IsNullOrWhiteSpace(TxtTickerText.Text))
            {
                MessageBox.Show("Escribe un texto para el banner primero.");
                ToggleTicker.IsChecked = false;
                return;
            }
            // A running FFmpeg process keeps its ticker setting; the change reaches the stream
            // when the stream is next started.
            s.TickerEnabled = ToggleTicker.IsChecked == true;
            AppSettingsService.Instance.Save();
            TvGraphicsService.Instance.NotifyConfigChanged();
        }

        // ── Controles del Ticker (guardan al cambiar) ──
        private void TxtTickerText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting the text in LoadOverlaySettings fires this handler during construction. The
            // IsLoaded check skips that case instead of saving the value just loaded.
            if (!IsLoaded) return;
            AppSettingsService.Instance.Current.TickerText = TxtTickerText.Text;
            AppSettingsService.Instance.Save();
            TvGraphicsService.Instance.NotifyConfigChanged();
        }

        private void CboTickerSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Only items with a string Tag are stored, and the tag becomes the speed key that both
            // ticker renderers look up.
            if (CboTickerSpeed.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                AppSettingsService.Instance.Current.TickerSpeed = tag;
                AppSettingsService.Instance.Save();
                TvGraphicsService.Instance.NotifyConfigChanged();
            }
        }

        // ── Eventos de métricas ───────────────────────────────────────────────
        private void OnDeckLoadRequested(string deck, string filePath)
        {
            // Only requests aimed at the "TV" deck are taken. The item is appended and starts
            // playing only when nothing is current.
            if (deck != "TV") return;
            Dispatcher.InvokeAsync(() =>
            {
                string title = Path.GetFileNameWithoutExtension(filePath);
                _queue.Add(new VideoQueueItem(title, filePath, TimeSpan.Zero));
                RenderQueue();

                // Taking the new last index as current and calling PlayCurrent starts both the
                // preview and, when connected, the stream.
                if (_currentQueueIdx < 0) { _currentQueueIdx = _queue.Count - 1; PlayCurrent(); }
            });
        }

        private void OnStatsRefreshed()
        {
            Dispatcher.InvokeAsync(() =>
            {
                int n = AppState.TvViewers;
                // "N0" adds digit grouping for the current culture; 0 viewers shows a dash
                // placeholder instead of a number.
                TxtViewerCount.Text = n > 0 ? $"{n:N0} viewers" : "— viewers";
            });
        }

        // ── Toggle clave ──────────────────────────────────────────────────────
        private void BtnToggleKey_Click(object sender, RoutedEventArgs e)
        {
            // The key is copied between the PasswordBox and the TextBox on each toggle, so
            // whichever one is visible holds the current value.
            _keyVisible = !_keyVisible;
            if (_keyVisible)
            {
                TxtStreamKeyVisible.Text       = PwdStreamKey.Password;
                TxtStreamKeyVisible.Visibility = VB.Visible;
                PwdStreamKey.Visibility        = VB.Collapsed;
                BtnToggleKey.Content           = "🙈";
            }
            else
            {
                PwdStreamKey.Password          = TxtStreamKeyVisible.Text;
                PwdStreamKey.Visibility        = VB.Visible;
                TxtStreamKeyVisible.Visibility = VB.Collapsed;
                BtnToggleKey.Content           = "👁";
            }
        }

        /// <summary>
        /// Reads whichever key field is visible, trimmed of spaces.
        /// </summary>
        private string CurrentStreamKey =>
            _keyVisible ? TxtStreamKeyVisible.Text.Trim() : PwdStreamKey.Password.Trim();

        // ── Compartir ─────────────────────────────────────────────────────────
        private void BtnCompartir_Click(object sender, RoutedEventArgs e)
        {
            // Copies the full publish URL, stream key included, to the clipboard.
            var url = BuildRtmpFullUrl();
            Clipboard.SetText(url);
            MessageBox.Show($"URL del stream copiada al portapapeles:\n\n{url}",
                "Compartir Stream", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ── Conectar / Desconectar ────────────────────────────────────────────
        private void BtnConectar_Click(object sender, RoutedEventArgs e) => ToggleConnection();
        /// <summary>
        /// forceStop makes this button able only to stop a transmission, never to start one.
        /// </summary>
        private void BtnDetenerTx_Click(object sender, RoutedEventArgs e) => ToggleConnection(forceStop: true);

        private void ToggleConnection(bool forceStop = false)
        {
            // A forced stop while already disconnected is a no-op, so the state is not flipped to
            // connected.
            if (forceStop && !_isConnected) return;
            // The flag is flipped first, because every UI change below reads the new state.
            _isConnected = !_isConnected;

            var cfg = AppSettingsService.Instance.Current;
            // The current URL and key are saved on every connect and disconnect, so the
            // constructor reloads the last values used.
            cfg.CustomRtmpUrl = TxtRtmpUrl.Text.Trim();
            cfg.CustomRtmpKey = CurrentStreamKey;
            AppSettingsService.Instance.Save(cfg);

            BtnConectar.Content         = _isConnected ? "⬛ Desconectar" : "▶ Conectar";
            BtnConectar.Style           = Application.Current.TryFindResource(
                _isConnected ? "BtnDanger" : "BtnOrange") as Style;
            BtnDetenerTx.Visibility     = _isConnected ? VB.Visible : VB.Collapsed;
            BadgeLiveTV.Visibility      = _isConnected ? VB.Visible : VB.Collapsed;
            TxtLiveTime.Visibility      = _isConnected ? VB.Visible : VB.Collapsed;

            // Any manual toggle cancels a pending automatic reconnect and resets the backoff to
            // its first step.
            _tvReconnectCts?.Cancel();
            _tvReconnectAttempt = 0;

            if (_isConnected)
            {
                _liveTime = TimeSpan.Zero;
                TxtLiveTime.Text = "00:00:00";
                _liveTimer.Start();

                // Connecting with an empty queue only shows a hint; the stream starts later, when
                // PlayCurrent runs for an added video.
                if (_currentQueueIdx >= 0 && _currentQueueIdx < _queue.Count)
                    StartLibVlcStream(_queue[_currentQueueIdx].Path);
                else
                    SetRtmpStatus("⏳  Listo. Agrega un video a la cola para iniciar el stream.", "#A78BFA");

                Log.Information("TX Video: Iniciada. URL={Url}", TxtRtmpUrl.Text.Trim());
            }
            else
            {
                _liveTimer.Stop();
                // Stopping records the kill as intentional, so no reconnect is scheduled.
                StopLibVlcStream();
                SetRtmpStatus("", visible: false);
                Log.Information("TX Video: Detenida. Duración: {Dur}", _liveTime);
            }
        }

        // ── Probar conexión ───────────────────────────────────────────────────
        private async void BtnProbar_Click(object sender, RoutedEventArgs e)
        {
            // Tests reachability with the opening bytes of an RTMP handshake, without publishing
            // anything.
            var url = TxtRtmpUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) { MessageBox.Show("Ingresa una URL RTMP primero."); return; }

            if (sender is Button btn) { btn.IsEnabled = false; btn.Content = "⏳ Probando..."; }
            try
            {
                var httpUrl = url
                    .Replace("rtmp://",  "http://")
                    .Replace("rtmps://", "https://");

                if (!Uri.TryCreate(httpUrl.StartsWith("http") ? httpUrl : "http://" + httpUrl,
                        UriKind.Absolute, out var uri))
                {
                    MessageBox.Show("URL inválida. Formato esperado: rtmp://host/app", "Error");
                    return;
                }

                var host = uri.Host;
                var port = uri.IsDefaultPort && uri.Scheme == Uri.UriSchemeHttp ? 1935 : uri.Port;

                using var tcp = new TcpClient();
                await tcp.ConnectAsync(host, port);
                var networkStream = tcp.GetStream();

                // Sends C0, the protocol version byte 3, followed by C1, a 1536-byte block.
                networkStream.WriteByte(0x03);
                var c1 = new byte[1536];
                new Random().NextBytes(c1);
                // The first 8 bytes of C1 are the time and zero fields of the handshake, sent here
                // as zeros; the rest is random filler.
                Array.Clear(c1, 0, 8);
                await networkStream.WriteAsync(c1);
                await networkStream.FlushAsync();

                var s0 = new byte[1];
                // The read is cancelled after 4 s, and the cancellation is reported by the
                // OperationCanceledException handler below.
                using var cts = new CancellationTokenSource(4000);
                // A server that speaks RTMP answers with S0 carrying the same version byte 3. Any
                // other byte, or a closed connection, counts as not RTMP.
                bool ok = await networkStream.ReadAsync(s0, 0, 1, cts.Token) == 1 && s0[0] == 0x03;

                // Shows at most the first 8 characters of the key, followed by dots.
                var detail = !string.IsNullOrWhiteSpace(CurrentStreamKey)
                    ? $"\nStream key: {CurrentStreamKey[..Math.Min(8, CurrentStreamKey.Length)]}..."
                    : "\nStream key: (no configurada)";

                if (ok)
                    MessageBox.Show(
                        $"✅  Servidor RTMP accesible\n\nHost: {host}:{port}\nProtocolo: RTMP v3 ✓{detail}\n\nEl servidor está listo para recibir el stream.",
                        "Conexión OK", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show($"⚠  El servidor respondió en {host}:{port} pero la respuesta no es RTMP (byte={s0[0]}). Revisa la URL.",
                        "Servidor inesperado", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("Tiempo de espera agotado. El servidor no respondió en 4 segundos.",
                    "Sin respuesta", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo conectar:\n\n{ex.Message}",
                    "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (sender is Button b) { b.IsEnabled = true; b.Content = "Probar"; }
            }
        }

        // ── RTMP & FFmpeg ─────────────────────────────────────────────────────
        private string BuildRtmpFullUrl()
        {
            var server = TxtRtmpUrl.Text.Trim().TrimEnd('/');
            var key    = CurrentStreamKey;
            if (string.IsNullOrWhiteSpace(key)) return server;
            if (key.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase))
                return key;
            return $"{server}/{key}";
        }

        // FFmpeg decodifica y recodifica a H.264/AAC (no "copy") y publica por RTMP.
        private void StartLibVlcStream(string filePath)
        {
            // Stops any earlier process first, so only one FFmpeg publishes at a time. A missing
            // source file then leaves the stream stopped.
            StopLibVlcStream();
            if (!File.Exists(filePath)) return;

            var ffmpeg = RtmpStreamService.FindFfmpeg();
            if (ffmpeg is null)
            {
                SetRtmpStatus("❌  FFmpeg no encontrado. Instala con: winget install Gyan.FFmpeg", "#EF4444");
                return;
            }

            string target = BuildRtmpFullUrl();
            // The key is captured so that the stderr handler can mask it in log lines.
            string streamKey = CurrentStreamKey;
            string ffmpegArgs;
            bool needsMixer;
            (ffmpegArgs, needsMixer) = BuildTvFfmpegArgs(filePath, target);

            Log.Information("TvVideo FFmpeg: {F} → {U} (mic={M})", filePath, TxtRtmpUrl.Text.Trim(), needsMixer);

            // Estado inicial antes de lanzar; pasa a "Transmitiendo" cuando FFmpeg reporta progreso.
            SetRtmpStatus("⏳  Conectando...", "#A78BFA");

            try
            {
                // Stderr is redirected for progress parsing. Stdin is redirected only when the
                // mixer will write PCM into it as input pipe:0.
                _ffmpegProcess = Process.Start(new ProcessStartInfo
                {
                    FileName               = ffmpeg,
                    Arguments              = ffmpegArgs,
                    RedirectStandardError  = true,
                    RedirectStandardInput  = needsMixer,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                });
                if (_ffmpegProcess is null) { SetRtmpStatus("❌  No se pudo iniciar FFmpeg.", "#EF4444"); return; }

                // The mixer starts writing to FFmpeg's stdin as soon as it receives PCM blocks.
                if (needsMixer)
                    _audioMixer = new FileAudioMicMixer(filePath, _ffmpegProcess.StandardInput.BaseStream);

                // Written by the stderr handler and read by the exit watcher; it records whether
                // FFmpeg ever got to the point of sending frames.
                bool started = false;
                _ffmpegProcess.ErrorDataReceived += (_, ev) =>
                {
                    if (ev.Data is null) return;
                    // Every stderr line is logged at debug level, with the stream key replaced by
                    // asterisks.
                    Log.Debug("TvVideo FFmpeg: {D}",
                        string.IsNullOrEmpty(streamKey) ? ev.Data : ev.Data.Replace(streamKey, "****"));
                    // A line containing both "frame=" and "fps=" is FFmpeg's progress report, so
                    // the first one marks the stream as actually live.
                    if (!started && ev.Data.Contains("frame=") && ev.Data.Contains("fps="))   // progreso real = stream en aire, no solo proceso arrancado
                    {
                        started = true;
                        _tvReconnectAttempt = 0;   // conexión estable = el cupo de reintentos se reinicia, no se acumula entre eventos
                        Dispatcher.InvokeAsync(() => {
                            SetRtmpStatus($"🔴  Transmitiendo → {TxtRtmpUrl.Text.Trim()}", "#22C55E");
                        });
                    }
                };
                // Asynchronous reading has to be started explicitly, or ErrorDataReceived never
                // fires.
                _ffmpegProcess.BeginErrorReadLine();

                // Waits for the process in the background, then decides on the dispatcher whether
                // the exit calls for a reconnect.
                _ = Task.Run(async () =>
                {
                    var p = _ffmpegProcess;
                    if (p is null) return;
                    await p.WaitForExitAsync();
                    // A match with the process that StopLibVlcStream recorded means the exit was
                    // requested.
                    bool wasIntentional = p == _lastIntentionalKill;
                    bool endedNormally; try { endedNormally = p.ExitCode == 0; } catch { endedNormally = false; }
                    bool wasEverLive = started; // si nunca llegó a transmitir realmente (FFmpeg/URL inválido
                    // etc.), no reintentamos — reintentar una configuración que ni arrancó es inútil;
                    // reintentar tiene sentido cuando SÍ estaba en el aire y se cayó a mitad.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // After a manual disconnect, the exit of the process is ignored entirely.
                        if (!_isConnected) return;
                        SetRtmpStatus("❌  Transmisión interrumpida.", "#EF4444");
                        // Reconnects only after an unrequested, non-zero exit of a process that
                        // had reached live progress.
                        if (!wasIntentional && wasEverLive && !endedNormally) ScheduleTvReconnect();
                    });
                });
            }
            catch (Exception ex)
            {
                SetRtmpStatus($"❌  Error: {ex.Message}", "#EF4444");
                Log.Error(ex, "Error iniciando FFmpeg TvVideo");
            }
        }

        /// <summary>
        /// Tears down in order: reconnect timer, audio mixer, webcam pipe, then the process.
        /// </summary>
        private void StopLibVlcStream()
        {
            _tvReconnectCts?.Cancel();
            _audioMixer?.Dispose();
            _audioMixer = null;
            // Closes the webcam push pipe opened by BuildTvFfmpegArgs for this process.
            TvGraphicsService.Instance.ClosePushPipe();
            // The field is cleared before the kill, so later calls and the exit watcher no longer
            // see this process as current.
            var p = _ffmpegProcess;
            _ffmpegProcess = null;
            if (p is null) return;
            // Recorded before Kill, so the exit watcher already sees the exit as intentional.
            _lastIntentionalKill = p;
            // Kill(true) ends the whole process tree. An exception here usually means the process
            // had already exited.
            try { p.Kill(true); } catch { /* ya terminó solo */ }
            // Waits at most 2 s so the UI thread does not block on a process that is slow to exit.
            try { p.WaitForExit(2000); } catch { /* mejor esfuerzo, no dejar colgada la UI esperándolo */ }
            p.Dispose();
        }

        // Backoff 15s → 30s → 60s → 120s (los siguientes siguen en 120s). Se corta con
        // _tvReconnectCts al conectar/reconectar/desconectar manual.
        private void ScheduleTvReconnect()
        {
            // Replaces any earlier pending reconnect with this one.
            _tvReconnectCts?.Cancel();
            var cts = _tvReconnectCts = new CancellationTokenSource();
            int[] delays = { 15, 30, 60, 120 };
            // The attempt number picks the delay: attempts 0, 1 and 2 wait 15, 30 and 60 s, and
            // attempt 3 and every later one waits 120 s.
            int delay = delays[Math.Min(_tvReconnectAttempt, delays.Length - 1)];
            _tvReconnectAttempt++;   // sin tope de reintentos
            Log.Warning("TvVideo: la transmisión se cayó sola — reintentando en {Delay}s", delay);

            _ = Task.Run(async () =>
            {
                // Cancellation during the wait ends the task without reconnecting.
                try { await Task.Delay(TimeSpan.FromSeconds(delay), cts.Token); }
                catch (OperationCanceledException) { return; }
                if (cts.Token.IsCancellationRequested) return;
                // reintenta SIEMPRE el video actual, sin rotar a la siguiente entrada de la cola
                // (a diferencia de OnVideoEnded, que sí avanza a la siguiente al terminar).
                await Dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because a disconnect or a new schedule can
                    // happen between the wait and this dispatch.
                    if (!_isConnected || cts.Token.IsCancellationRequested) return;
                    // With no valid current item there is nothing to restart.
                    if (_currentQueueIdx < 0 || _currentQueueIdx >= _queue.Count) return;
                    Log.Information("TvVideo: intento de reconexión");
                    StartLibVlcStream(_queue[_currentQueueIdx].Path);
                });
            });
        }

        // Arma los argumentos de FFmpeg para la TX de TV:
        //  · Con mic o comercial → el audio sale del mezclador en C# (PCM por stdin).
        //  · Con gráficos (capas, webcam, ticker, banner) → cadena -filter_complex sobre el video.
        //  · Sin ninguno → solo la entrada del archivo, sin mapeo ni filtros.
        private (string args, bool needsMixer) BuildTvFfmpegArgs(string filePath, string target)
        {
            // Input 0 is always the video file. Optional inputs get the next free index in a fixed
            // order: mixed PCM, then webcam, then image layers. For example, with the microphone,
            // the webcam and two layers on: 0 is the file, 1 is pipe:0, 2 is the camera pipe, and
            // 3 and 4 are the layers.
            var s = AppSettingsService.Instance.Current;
            // The webcam is used only when it is running and a device name has been saved.
            bool webcamActive = TvGraphicsService.Instance.WebcamOn && !string.IsNullOrWhiteSpace(s.WebcamDeviceName);
            // True whenever any scheduled spot targets TV, whether or not a commercial is playing
            // right now. The banner text file stays empty until one plays.
            bool commercialActive = CommercialsSchedulerService.Instance.Spots.Any(sp => sp.Target is "TV" or "Both");
            // The mixer is needed for the microphone or for commercials, because both are mixed in
            // C# rather than inside FFmpeg.
            bool needsMixer = MicrophoneService.Instance.IsActive || commercialActive;
            // La webcam entra como rawvideo por un pipe propio del servicio de gráficos.
            string? camPath = webcamActive ? TvGraphicsService.Instance.OpenPushPipe() : null;
            // If the graphics service cannot open a push pipe, the webcam is left out of the
            // command.
            webcamActive = webcamActive && camPath is not null;
            // Only visible layers whose file exists become inputs, the same filter that the canvas
            // preview applies.
            var layers = s.TvImageLayers.Where(l => l.Visible && !string.IsNullOrWhiteSpace(l.FilePath) && File.Exists(l.FilePath)).ToList();
            bool layersActive = layers.Count > 0;
            bool tickerActive = s.TickerEnabled && !string.IsNullOrWhiteSpace(s.TickerText);
            bool graphicsActive = webcamActive || layersActive || tickerActive || commercialActive;

            // When useMixer is false, the command has no -map options and no filter, so FFmpeg
            // picks streams from the file by itself.
            bool useMixer = needsMixer || graphicsActive;

            var sb = new StringBuilder();
            // -re reads the file at its native rate, which paces the live stream like playback.
            sb.Append($"-re -i \"{filePath}\" ");

            int next = 1;
            int micInput = -1, camInput = -1;
            var layerInputs = new List<int>();

            if (needsMixer)
            {
                // Siempre 44100 estéreo — el reader del archivo (MediaFoundationReader + resampling
                // + mono-a-estéreo) entrega siempre f32le 44100/2, sin importar el micro real.
                sb.Append("-f f32le -ar 44100 -ac 2 -i pipe:0 ");
                // The PCM format must match exactly what FileAudioMicMixer writes: 32-bit
                // little-endian floats, 44100 Hz, two channels.
                micInput = next++;
            }
            if (webcamActive)
            {
                // Raw BGRA frames at 320x180 and 15 fps, the same size the preview bitmap uses.
                sb.Append($"-f rawvideo -pix_fmt bgra -video_size {320}x{180} " +
                          $"-framerate 15 -i \"{camPath}\" ");
                camInput = next++;
            }
            foreach (var layer in layers)
            {
                // -loop 1 repeats the still image so it can be overlaid for the whole length of
                // the video.
                sb.Append($"-loop 1 -i \"{layer.FilePath}\" ");
                layerInputs.Add(next++);
            }

            // Cadena de filtros sobre el video del archivo: capas de imagen, webcam, ticker y
            // banner del comercial, en ese orden.
            string videoRef = "0:v";
            var filters = new List<string>();

            // Going from last to first overlays the first list entry last, so it ends up on top,
            // matching the canvas order.
            for (int i = layers.Count - 1; i >= 0; i--)   // la primera de la lista queda encima, igual que en la vista previa
            {
                var layer = layers[i];
                // layerInputs holds the input indices in list order, so the same i gives the
                // layer's input number.
                int inputIdx = layerInputs[i];
                // Invariant culture keeps a decimal point; 0.5 becomes "0.50".
                string opacity = layer.Opacity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                // colorchannelmixer=aa= solo escala el canal ALPHA del PNG — sin tocar RGB ni forzar un formato
                // de salida fijo. Funciona igual con cualquier PNG (con o sin transparencia real).
                string preKey = $"limgpre{i}", scaled = $"limg{i}", refOut = $"limgref{i}", ovOut = $"limgov{i}";
                // format=rgba gives the image an alpha channel before colorchannelmixer scales it
                // by the layer opacity.
                filters.Add($"[{inputIdx}:v]format=rgba,colorchannelmixer=aa={opacity}[{preKey}]");
                // scale2ref sizes the image relative to the current video and passes the video
                // through as the second output. For example, a 1920x1080 frame with width 0.2
                // gives a 384 px wide image.
                filters.Add($"[{preKey}][{videoRef}]scale2ref=w=main_w*{FmtFrac(layer.Width)}:h=main_h*{FmtFrac(layer.Height)}[{scaled}][{refOut}]");
                // The position is a fraction of the frame: x = 0.78 on a 1920 px frame puts the
                // left edge at about 1498 px. The result becomes the input of the next stage.
                filters.Add($"[{refOut}][{scaled}]overlay=x=main_w*{FmtFrac(layer.X)}:y=main_h*{FmtFrac(layer.Y)}[{ovOut}]");
                videoRef = ovOut;
            }
            if (webcamActive)
            {
                // The webcam goes through the same scale-then-overlay pattern after all layers, so
                // it sits above them as it does on the canvas.
                filters.Add($"[{camInput}:v][{videoRef}]scale2ref=w=main_w*{FmtFrac(s.WebcamWidth)}:h=main_h*{FmtFrac(s.WebcamHeight)}[camimg][camref]");
                filters.Add($"[camref][camimg]overlay=x=main_w*{FmtFrac(s.WebcamX)}:y=main_h*{FmtFrac(s.WebcamY)}[vcam]");
                videoRef = "vcam";
            }
            if (tickerActive)
            {
                // The ticker text goes through a file, so the text itself is never placed in the
                // filter string.
                string tickerPath = WriteTickerTextFile(s.TickerText);
                string font = EscapeFfmpegFilterPath(FindWindowsFont());
                string tickerFile = EscapeFfmpegFilterPath(tickerPath);
                string fontColor = ToFfmpegColor(s.TickerTextColor);
                string boxColor = ToFfmpegColor(s.TickerBgColor);
                int pixelsPerSecond = s.TickerSpeed switch { "Slow" => 60, "Fast" => 180, _ => 110 };
                // x = w − mod(t·speed, w + text_w) moves the text left at speed px/s and wraps
                // once it has fully left. With w = 1280, text_w = 600 and speed 110, one pass
                // takes 1880 / 110 ≈ 17 s. The \, escapes the comma inside the expression for the
                // filter parser.
                filters.Add(
                    $"[{videoRef}]drawtext=fontfile='{font}':textfile='{tickerFile}':" +
                    $"fontsize=28:fontcolor={fontColor}:box=1:boxcolor={boxColor}:boxborderw=10:" +
                    $"x=w-mod(t*{pixelsPerSecond}\\,w+text_w):y=h-th-20[vout]");
                videoRef = "vout";
            }
            if (commercialActive)
            {
                // Writes the current banner text now. After that, OnTvCommercialChanged rewrites
                // the same file, and reload=1 makes drawtext pick up each change.
                string adPath = WriteCommercialBannerFile(BuildCommercialBannerText());
                string adFont = EscapeFfmpegFilterPath(FindWindowsFont());
                string adFile = EscapeFfmpegFilterPath(adPath);
                // Drawn last, centred horizontally 24 px from the top, so it sits above every
                // other graphic.
                filters.Add(
                    $"[{videoRef}]drawtext=fontfile='{adFont}':textfile='{adFile}':reload=1:" +
                    $"fontsize=26:fontcolor=white:box=1:boxcolor=0xCC0000@0.85:boxborderw=14:" +
                    $"x=(w-text_w)/2:y=24[vad]");
                videoRef = "vad";
            }

            // Video: la salida de la cadena de filtros si hay gráficos, si no el video del archivo
            string videoMap = !useMixer ? ""
                : graphicsActive ? $"-map \"[{videoRef}]\" "
                : "-map 0:v ";

            // Audio: el PCM mezclado en C# (stdin) cuando hay mic o comercial; si no, el audio del archivo.
            string audioMap = !useMixer ? ""
                : needsMixer              ? $"-map {micInput}:a "
                : "-map 0:a ";

            // All filter stages are joined with semicolons into one -filter_complex graph; none is
            // added when no graphics are active.
            string complexFilter = filters.Count > 0
                ? $"-filter_complex \"{string.Join(";", filters)}\" "
                : "";

            // Re-encodes to H.264 and AAC in an FLV container for RTMP. -g 50 sets a keyframe at
            // least every 50 frames, and double quotes in the target are escaped so the URL stays
            // one argument.
            return (
                sb.ToString() + complexFilter + videoMap + audioMap +
                $"-c:v libx264 -preset veryfast -tune zerolatency -b:v 2000k -maxrate 2500k -bufsize 3000k " +
                $"-g 50 -keyint_min 25 -c:a aac -b:a 128k -ar 44100 -ac 2 -f flv \"{target.Replace("\"", "\\\"")}\"",
                needsMixer
            );
        }

        // Archivo de texto dedicado para el banner del comercial (drawtext con reload=1),
        // separado del ticker normal para que no se pisen entre sí. UTF8Encoding(false) = sin BOM.
        private static string WriteCommercialBannerFile(string text)
        {
            // Same folder as the ticker file, but a separate file name, so the two drawtext
            // filters read different texts.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamBoss");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "tv_commercial_banner.txt");
            // The file is written without a BOM, so drawtext does not draw a stray character at
            // the start. A failed write is swallowed and the path is still returned.
            try { File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)); }
            catch { /* mejor esfuerzo: se devuelve la ruta igual */ }
            return path;
        }

        // Texto del banner: patrocinador del spot en curso o nombre del comercial;
        // vacío si no hay comercial sonando en TV.
        private static string BuildCommercialBannerText()
        {
            // An empty string when no commercial is playing on TV, so the reloading drawtext has
            // no text to show.
            if (!AppState.TvCommercialPlaying)
            {
                return "";
            }
            var spot = CommercialsSchedulerService.Instance.NowPlaying;
            // The sponsor of the scheduled spot that is playing wins, and the commercial name from
            // AppState is the fallback.
            string? name = !string.IsNullOrWhiteSpace(spot?.Sponsor) ? spot.Sponsor : AppState.TvCommercialName;
            return !string.IsNullOrWhiteSpace(name) ? $"PUBLICIDAD — {name}" : "PUBLICIDAD";
        }

        private static string WriteTickerTextFile(string text)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamBoss");
            Directory.CreateDirectory(dir);
            // The ticker file is overwritten on every stream start with the current ticker text.
            string path = Path.Combine(dir, "ticker.txt");
            // drawtext lee el texto de este archivo, así no hace falta escaparlo en los argumentos.
            // UTF8Encoding(false) = SIN BOM.
            File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The path is returned to be escaped and placed in the drawtext textfile option.
            return path;
        }

        private static string FindWindowsFont()
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // Tries fonts in a fixed order. If none exists, the arial.ttf path is returned anyway.
            foreach (var name in new[] { "segoeui.ttf", "arial.ttf", "calibri.ttf" })
            {
                string path = Path.Combine(fonts, name);
                if (File.Exists(path)) return path;
            }
            return Path.Combine(fonts, "arial.ttf");
        }

        // Escapa el path para uso dentro del string de filtro de FFmpeg (el ":" de "C:" rompe el parseo).
        private static string EscapeFfmpegFilterPath(string path) =>
            path.Replace("\\", "/").Replace(":", "\\:");

        // drawtext usa "0xRRGGBB@alpha" — no el "#AARRGGBB"/"#RRGGBB" de ColorConverter
        private static string ToFfmpegColor(string wpfHex)
        {
            string hex = wpfHex.TrimStart('#');
            if (hex.Length == 8)
            {
                double alpha = Convert.ToInt32(hex[..2], 16) / 255.0;
                return $"0x{hex[2..]}@{alpha.ToString("0.00", CultureInfo.InvariantCulture)}";
            }
            return hex.Length == 6 ? $"0x{hex}" : "white";
        }

        // FmtFrac: punto decimal fijo para los filtros de FFmpeg (independiente del
        // CurrentCulture del hilo, que con es-ES serializa a coma y rompe la expresión).
        private static string FmtFrac(double v)
            => v.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);

        // ── Status helper ─────────────────────────────────────────────────────
        private void SetRtmpStatus(string text, string? hexColor = null, bool visible = true)
        {
            // Empty text or visible:false hides the whole status panel. The text is still
            // assigned, so the next show starts from it.
            PanelRtmpStatus.Visibility = visible && !string.IsNullOrEmpty(text) ? VB.Visible : VB.Collapsed;
            TxtRtmpStatus.Text = text;
            // A color that does not parse leaves the previous foreground unchanged.
            if (hexColor is not null && TryParseColor(hexColor, out var color))
                TxtRtmpStatus.Foreground = new System.Windows.Media.SolidColorBrush(color);
        }

        private static bool TryParseColor(string hex, out Color color)
        {
            // White is assigned first so the out parameter has a value even when parsing fails.
            color = Colors.White;
            try { color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); return true; }
            catch { return false; }
        }

        // ── Player: Agregar video a cola ─────────────────────────────────────
        private void BtnAddVideo_Click(object sender, RoutedEventArgs e)
        {
            // Accepts audio formats as well, since the player and FFmpeg both take audio-only
            // files.
            var dlg = new OpenFileDialog
            {
                Title  = "Agregar Video a la Cola",
                Filter = "Video / Audio|*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.flv;*.webm;*.ts;*.mp3;*.wav;*.flac;*.m4v|Todos|*.*",
            };
            if (dlg.ShowDialog() != true) return;

            string title = Path.GetFileNameWithoutExtension(dlg.FileName);
            // The duration starts at zero and is filled in by TvMedia_MediaOpened once the preview
            // has opened the file.
            _queue.Add(new VideoQueueItem(title, dlg.FileName, TimeSpan.Zero));
            RenderQueue();

            if (_currentQueueIdx < 0) { _currentQueueIdx = _queue.Count - 1; PlayCurrent(); }
        }

        // ── Utilidades ────────────────────────────────────────────────────────
        private static string FormatTime(TimeSpan t)
            => t.TotalHours >= 1
               ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
               : $"{t.Minutes:D2}:{t.Seconds:D2}";

        private void RenderQueue()
        {
            // Rebuilt from scratch on every change. Each row captures its own index for the click
            // and delete handlers.
            VideoQueue.Children.Clear();
            if (_queue.Count == 0) return;

            for (int idx = 0; idx < _queue.Count; idx++)
            {
                var item      = _queue[idx];
                // The current row gets the play marker and a highlighted background instead of its
                // number.
                bool isCurrent = idx == _currentQueueIdx;

                var row = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding      = new Thickness(10, 8, 10, 8),
                    Margin       = new Thickness(0, 0, 0, 4),
                    Background   = isCurrent
                        ? new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x3C, 0xF9, 0x73, 0x16))
                        : new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x35)),
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });

                var num = new TextBlock
                {
                    Text = isCurrent ? "▶" : $"{idx + 1}",
                    Foreground = isCurrent
                        ? new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xF9, 0x73, 0x16))
                        : new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x78, 0xA0, 0xA0, 0xC0)),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = isCurrent ? 14 : 12,
                };
                Grid.SetColumn(num, 0);

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                nameStack.Children.Add(new TextBlock
                {
                    Text = item.Title, Foreground = Brushes.White, FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                // The duration line appears only once MediaOpened has stored a length for the
                // item.
                if (item.Duration > TimeSpan.Zero)
                    nameStack.Children.Add(new TextBlock
                    {
                        Text = item.DurationText,
                        Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0xA0, 0xA0, 0xA0, 0xC0)),
                        FontSize = 10,
                    });
                Grid.SetColumn(nameStack, 1);

                // Eliminar de la cola
                var btnDel = new Button
                {
                    Content = "✕", Width = 24, Height = 24, FontSize = 10,
                    ToolTip = "Quitar de la cola", Tag = idx,
                    Background = Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x64, 0xA0, 0xA0, 0xC0)),
                    BorderThickness = new Thickness(0),
                };
                // The button's Tag holds the row index from this render pass, and that index is
                // passed to RemoveFromQueue.
                btnDel.Click += (_, _) => RemoveFromQueue((int)btnDel.Tag!);
                Grid.SetColumn(btnDel, 2);

                grid.Children.Add(num);
                grid.Children.Add(nameStack);
                grid.Children.Add(btnDel);
                row.Child = grid;

                // Clic en la fila para tocar ese video
                int capturedIdx = idx;
                // Clicking a row makes it current and plays it, which also switches the stream
                // when connected.
                row.MouseLeftButtonDown += (_, _) =>
                {
                    _currentQueueIdx = capturedIdx;
                    PlayCurrent();
                };

                VideoQueue.Children.Add(row);
            }
        }

        private void RemoveFromQueue(int idx)
        {
            // An out-of-range index does nothing.
            if (idx < 0 || idx >= _queue.Count) return;

            // Removing the current item stops the stream and the preview before the list changes.
            if (idx == _currentQueueIdx)
            {
                // Elemento actual → stop y avanzar
                StopLibVlcStream();
                TvMediaPlayer.Stop();
                TvMediaPlayer.Source = null;
                _tvPlaying = false;

                _queue.RemoveAt(idx);
                // After RemoveAt, the next item slides into the same index, so it becomes current.
                // If the removed item was last, the queue has no current item and the display is
                // reset.
                if (idx < _queue.Count)
                {
                    _currentQueueIdx = idx;
                    PlayCurrent();
                }
                else
                {
                    _currentQueueIdx = -1;
                    TvIcoPlay.Text = "▶";
                    TxtNowVideoTitle.Text = "Sin video cargado";
                    TxtBarVideoTitle.Text = "Sin video cargado";
                    TxtNowVideoTime.Text = "00:00 / 00:00";
                    PbVideoProgress.Value = 0;
                    TvPlaceholder.Visibility = VB.Visible;
                    RenderQueue();
                }
            }
            else
            {
                // An earlier item shifts the current one down by one. For example, with current
                // index 2 in a five-item queue, removing index 0 makes the current index 1, so the
                // same item stays current.
                if (idx < _currentQueueIdx) _currentQueueIdx--;
                _queue.RemoveAt(idx);
                RenderQueue();
            }
        }

        private void PlayCurrent()
        {
            // An empty queue or an out-of-range index does nothing.
            if (_queue.Count == 0 || _currentQueueIdx < 0 || _currentQueueIdx >= _queue.Count) return;

            var item = _queue[_currentQueueIdx];

            // A missing file moves straight on through OnVideoEnded, which raises the index and
            // tries the next item, so several missing files in a row are all skipped.
            if (!File.Exists(item.Path)) { OnVideoEnded(); return; }   // archivo inexistente → avanza a la siguiente entrada de la cola
            // The preview volume comes from the slider, as a fraction of 100.
            TvMediaPlayer.Source = new Uri(item.Path, UriKind.Absolute);
            TvMediaPlayer.Volume = TvSliderVol.Value / 100.0;
            TvMediaPlayer.Play();
            _tvPlaying = true;
            // The position timer runs only while something is loaded and playing.
            _posTimer.Start();
            TvIcoPlay.Text           = "⏸";
            TxtNowVideoTitle.Text    = item.Title;
            TxtBarVideoTitle.Text = item.Title;
            TvPlaceholder.Visibility = VB.Collapsed;
            PbVideoProgress.Value    = 0;

            // Publishes the title to shared application state, so other panels show what the TV
            // deck is playing.
            AppState.UpdateNowPlaying(item.Title, "TV Video");
            // Redraws the play marker. When connected, FFmpeg is then restarted on the new item's
            // file, so the stream follows the preview.
            RenderQueue();

            // Si la transmisión RTMP ya está activa → cambiar el stream al nuevo ítem
            if (_isConnected)
                StartLibVlcStream(item.Path);
        }

        private void OnVideoEnded()
        {
            // The stream of the finished item is stopped before the next one is chosen.
            StopLibVlcStream();
            _posTimer.Stop();
            PbVideoProgress.Value = 100;
            // The preview's end event decides when the queue moves on.
            _currentQueueIdx++;
            if (_currentQueueIdx < _queue.Count)
            {
                PlayCurrent();
            }
            else
            {
                // Fin de la cola
                _currentQueueIdx = -1;
                // End of the queue: the index goes back to -1 and the preview is cleared.
                _tvPlaying       = false;
                TvIcoPlay.Text   = "▶";
                TxtNowVideoTitle.Text = "Sin video cargado";
                TxtBarVideoTitle.Text = "Sin video cargado";
                TxtNowVideoTime.Text     = "00:00 / 00:00";
                PbVideoProgress.Value    = 0;
                TvPlaceholder.Visibility = VB.Visible;
                TvMediaPlayer.Stop();
                TvMediaPlayer.Source = null;
                RenderQueue();

                // Cola terminada → el stream no puede seguir vivo sin fuente
                if (_isConnected)
                {
                    // The transmission stays switched on, so adding a video starts streaming again
                    // through PlayCurrent.
                    SetRtmpStatus("⏳  Cola terminada. Agrega más videos para continuar el stream.", "#A78BFA");
                }
            }
        }

        // ── TvMediaPlayer events ────────────────────────────────────────────
        private void TvMedia_MediaOpened(object sender, RoutedEventArgs e)
        {
            // Clip previews must not write their length into the queue item.
            if (_clipPreviewActive) return;
            if (!TvMediaPlayer.NaturalDuration.HasTimeSpan) return;

            if (_currentQueueIdx < 0 || _currentQueueIdx >= _queue.Count) return;
            var dur = TvMediaPlayer.NaturalDuration.TimeSpan;
            // Queue items are records, so a copy with the measured Duration replaces the entry in
            // place.
            _queue[_currentQueueIdx] = _queue[_currentQueueIdx] with { Duration = dur };
            RenderQueue();
        }

        private void TvMedia_MediaEnded(object sender, RoutedEventArgs e)
        {
            // When a clip preview ends, playback returns to the queue video instead of advancing
            // the queue.
            if (_clipPreviewActive) { EndClipPreview(); return; }
            OnVideoEnded();
        }

        private void TvMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Log.Warning(e.ErrorException, "TvVideoView: fallo reproduciendo {Path}",
                _currentQueueIdx >= 0 && _currentQueueIdx < _queue.Count ? _queue[_currentQueueIdx].Path : "(desconocido)");
            // The error shows in the stream status panel even though it comes from the local
            // preview.
            SetRtmpStatus($"⚠  Error de reproducción: {e.ErrorException?.Message}", "#F59E0B");
            // A failed clip preview behaves like an ended one; a failed queue item is skipped like
            // an ended one.
            if (_clipPreviewActive) { EndClipPreview(); return; }
            OnVideoEnded();
        }

        private void EndClipPreview()
        {
            // The flag is cleared first, so the MediaOpened raised by reloading the queue video
            // records its duration again.
            _clipPreviewActive = false;
            _posTimer.Stop();
            if (_currentQueueIdx >= 0 && _currentQueueIdx < _queue.Count)
            {
                var item = _queue[_currentQueueIdx];
                var resumePos = _clipResumePos;
                // Position can only be set once the media has opened, so a one-time handler
                // applies the saved position and then detaches itself.
                void OnClipResumeOpened(object? s, RoutedEventArgs e)
                {
                    TvMediaPlayer.MediaOpened -= OnClipResumeOpened;
                    TvMediaPlayer.Position = resumePos;
                }
                // The handler is attached before Source is set, so it cannot miss the MediaOpened
                // event.
                TvMediaPlayer.MediaOpened += OnClipResumeOpened;
                TvMediaPlayer.Source = new Uri(item.Path, UriKind.Absolute);
                TvMediaPlayer.Volume = TvSliderVol.Value / 100.0;
                TvMediaPlayer.Play();
                _tvPlaying = true;
                _posTimer.Start();
                TvIcoPlay.Text        = "⏸";
                TxtNowVideoTitle.Text = item.Title;
                TxtBarVideoTitle.Text = item.Title;
            }
            else
            {
                // With no current queue item there is nothing to go back to, so the player is
                // reset to its empty state.
                _tvPlaying       = false;
                TvIcoPlay.Text   = "▶";
                TxtNowVideoTitle.Text = "Sin video cargado";
                TxtBarVideoTitle.Text = "Sin video cargado";
                TxtNowVideoTime.Text     = "00:00 / 00:00";
                PbVideoProgress.Value    = 0;
                TvPlaceholder.Visibility = VB.Visible;
                TvMediaPlayer.Stop();
                TvMediaPlayer.Source = null;
            }
        }

        // ── Transport controls ───────────────────────────────────────────────
        private void TvBtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            // With nothing loaded, the play button opens the add dialog instead.
            if (TvMediaPlayer.Source is null)
            {
                // Sin video cargado → abrir dialog
                BtnAddVideo_Click(sender, e);
                return;
            }
            // Pauses or resumes only the local preview; FFmpeg keeps reading the file on its own
            // timing.
            if (_tvPlaying)
            {
                TvMediaPlayer.Pause();
                _tvPlaying     = false;
                TvIcoPlay.Text = "▶";
            }
            else
            {
                TvMediaPlayer.Play();
                _tvPlaying     = true;
                TvIcoPlay.Text = "⏸";
            }
        }

        private void TvBtnPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_queue.Count == 0) return;
            StopLibVlcStream();
            // Wraps around: in a three-item queue, Prev from 0 goes to 2, and Next from 2 goes to
            // 0. With no current item, both start at 0.
            _currentQueueIdx = _currentQueueIdx < 0
                ? 0
                : (_currentQueueIdx - 1 + _queue.Count) % _queue.Count;
            PlayCurrent();
        }

        private void TvBtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_queue.Count == 0) return;
            StopLibVlcStream();
            _currentQueueIdx = _currentQueueIdx < 0
                ? 0
                : (_currentQueueIdx + 1) % _queue.Count;
            PlayCurrent();
        }

        private void TvSliderVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's initial value can raise this event while InitializeComponent is still
            // building the tree, before TvMediaPlayer is set.
            if (TvMediaPlayer is not null)
                TvMediaPlayer.Volume = e.NewValue / 100.0;
        }

        // ── Commercial Queue ──────────────────────────────────────────────────
        private void BtnAddCommercial_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Agregar Comercial a la Cola de TX",
                Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg|Todos|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            // These paths stay only in this view's list and are shown by RenderCommercials.
            _commercialQueue.Add(dlg.FileName);
            RenderCommercials();
        }

        private void TvTab_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the tab, and every panel and tab button style is switched
            // from that one string.
            if (sender is not Button b || b.Tag is not string tab) return;
            _tvTab = tab;

            // The playlist tab shows both the now-playing panel and the playlist panel.
            PanelNowPlaying.Visibility    = tab == "PLAYLIST" ? VB.Visible : VB.Collapsed;
            PanelTvPlaylist.Visibility    = tab == "PLAYLIST" ? VB.Visible : VB.Collapsed;
            PanelTvJingles.Visibility     = tab == "JINGLES"  ? VB.Visible : VB.Collapsed;
            PanelTvSpots.Visibility       = tab == "SPOTS"    ? VB.Visible : VB.Collapsed;
            PanelTvOverlays.Visibility = tab == "OVERLAYS" ? VB.Visible : VB.Collapsed;
            BtnAddVideo.Visibility        = tab == "PLAYLIST" ? VB.Visible : VB.Collapsed;

            var primary = Application.Current.TryFindResource("BtnPrimary") as Style;
            var ghost   = Application.Current.TryFindResource("BtnGhost")   as Style;
            BtnTvTabPlaylist.Style = tab == "PLAYLIST" ? primary : ghost;
            BtnTvTabJingles.Style  = tab == "JINGLES"  ? primary : ghost;
            BtnTvTabSpots.Style    = tab == "SPOTS"    ? primary : ghost;
            BtnTvTabOverlays.Style = tab == "OVERLAYS" ? primary : ghost;
        }

        private void BtnAddTvJingle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Agregar Jingle",
                Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg;*.flac|Todos|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            // No local rendering here; the service's Changed event triggers RenderTvJingles.
            JinglesCommercialsService.Instance.AddJingle(dlg.FileName);
        }

        private void RenderTvJingles()
        {
            var jingles = JinglesCommercialsService.Instance.Jingles;
            TvJinglesList.Children.Clear();
            // The empty-state text is added back after Clear and shown only when there are no
            // jingles.
            TxtJinglesVacioTv.Visibility = jingles.Count == 0 ? VB.Visible : VB.Collapsed;
            TvJinglesList.Children.Add(TxtJinglesVacioTv);
            for (int i = 0; i < jingles.Count; i++)
                TvJinglesList.Children.Add(BuildClipRow(jingles[i], i, isJingle: true));
        }

        private void BtnAddTvSpot_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Agregar Spot Publicitario",
                Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg;*.flac|Todos|*.*",
            };
            if (dlg.ShowDialog() != true) return;
            // The spot is registered with the scheduler, targeted at TV. A failure shows the
            // scheduler's reason when one is given.
            var (ok, reason) = CommercialsSchedulerService.Instance.AddSpot(dlg.FileName, target: "TV");
            if (!ok) MessageBox.Show(reason ?? "No se pudo agregar el spot.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Comerciales cuyo destino no es solo Radio (TV o ambos).
        private void RenderTvSpots()
        {
            // Keeps the original position in Comerciales next to each clip, and excludes only
            // clips targeted solely at "Radio".
            var spots = JinglesCommercialsService.Instance.Comerciales
                .Select((c, i) => (c, i)).Where(t => t.c.Target != "Radio").ToList();
            TvSpotsList.Children.Clear();
            TxtSpotsVacioTv.Visibility = spots.Count == 0 ? VB.Visible : VB.Collapsed;
            // The empty-state text is added back after Clear, as in RenderTvJingles.
            TvSpotsList.Children.Add(TxtSpotsVacioTv);
            foreach (var (c, i) in spots)
                TvSpotsList.Children.Add(BuildClipRow(c, i, isJingle: false));
        }

        /// <summary>
        /// Used for both jingles and spots. The play button previews the clip locally, and the
        /// delete button removes it from its service.
        /// </summary>
        private Border BuildClipRow(MediaClip clip, int idx, bool isJingle)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding      = new Thickness(10, 8, 10, 8),
                Margin       = new Thickness(0, 0, 0, 4),
                Background   = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x35)),
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            var name = new TextBlock
            {
                Text = clip.Title, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xF8)),
                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);

            var btnPlay = new Button
            {
                Content = "▶", Width = 24, Height = 24, FontSize = 10,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xF9, 0x73, 0x16)),
                ToolTip = "Tocar ahora", Tag = clip.Path,
            };
            // Preview only: the clip plays in the local player, and the stream is left as it is.
            btnPlay.Click += (_, _) => PlayClipNow((string)btnPlay.Tag!);
            Grid.SetColumn(btnPlay, 1);
            grid.Children.Add(btnPlay);

            var btnDel = new Button
            {
                Content = "✕", Width = 24, Height = 24, FontSize = 10,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0x78, 0xA0, 0xA0, 0xC0)),
                ToolTip = "Eliminar", Tag = idx,
            };
            btnDel.Click += (_, _) =>
            {
                // Jingles are removed by index. Spots are removed from the scheduler by matching
                // path, so the index is not used for them.
                if (isJingle) JinglesCommercialsService.Instance.RemoveJingle(idx);
                else
                {
                    // quita el spot del Scheduler con la misma ruta
                    var spot = CommercialsSchedulerService.Instance.Spots.FirstOrDefault(s => s.Path == clip.Path);
                    if (spot != null) CommercialsSchedulerService.Instance.RemoveSpot(spot);
                }
            };
            Grid.SetColumn(btnDel, 2);
            grid.Children.Add(btnDel);

            row.Child = grid;
            return row;
        }

        // Vista previa de un clip en el reproductor; al terminar vuelve al video actual de la cola.
        private void PlayClipNow(string path)
        {
            if (!File.Exists(path)) { MessageBox.Show("Archivo no encontrado."); return; }
            // The resume position is saved only when no preview is running, so chained previews
            // still return to the original spot in the queue video.
            if (!_clipPreviewActive) _clipResumePos = TvMediaPlayer.Position;
            _clipPreviewActive = true;
            // The preview replaces the player's source directly; the queue index stays unchanged,
            // so EndClipPreview can reload the queue item.
            TvMediaPlayer.Source = new Uri(path, UriKind.Absolute);
            TvMediaPlayer.Volume = TvSliderVol.Value / 100.0;
            TvMediaPlayer.Play();
            _tvPlaying = true;
            _posTimer.Start();
            TvIcoPlay.Text                = "⏸";
            TvPlaceholder.Visibility      = VB.Collapsed;
            TxtNowVideoTitle.Text         = System.IO.Path.GetFileNameWithoutExtension(path);
            TxtBarVideoTitle.Text = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        // ── Commercial Queue ─────────────────────────────────────────────────
        private void RenderCommercials()
        {
            // Rebuilt from scratch; the empty-state text is added back only when the list has no
            // entries.
            CommercialQueue.Children.Clear();
            if (_commercialQueue.Count == 0)
            {
                TxtCommercialEmpty.Visibility = VB.Visible;
                CommercialQueue.Children.Add(TxtCommercialEmpty);
                return;
            }
            TxtCommercialEmpty.Visibility = VB.Collapsed;

            var colorsPrev = new[] { Color.FromRgb(0xF9,0x73,0x16), Color.FromRgb(0x7C,0x3A,0xED),
                               Color.FromRgb(0x22,0xC5,0x5E), Color.FromRgb(0xEF,0x44,0x44),
                               Color.FromRgb(0x3B,0x82,0xF6) };

            for (int i = 0; i < _commercialQueue.Count; i++)
            {
                var path  = _commercialQueue[i];
                var title = Path.GetFileNameWithoutExtension(path);
                // The accent colors repeat every five entries: entry six reuses the first color.
                var color = colorsPrev[i % colorsPrev.Length];
                int idx   = i;

                var row = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin  = new Thickness(0, 0, 0, 6),
                    Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(30, 30, 30, 60)),
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                var colorBar = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new System.Windows.Media.SolidColorBrush(color),
                };
                Grid.SetColumn(colorBar, 0);
                grid.Children.Add(colorBar);

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                nameStack.Children.Add(new TextBlock
                {
                    Text = title, FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xE8,0xE8,0xF8)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                nameStack.Children.Add(new TextBlock
                {
                    Text = $"#{i+1} en cola", FontSize = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(160, 144, 144, 184)),
                });
                Grid.SetColumn(nameStack, 1);
                grid.Children.Add(nameStack);

                var btnPlayNow = new Button
                {
                    Content = "▶", Width = 24, Height = 24, FontSize = 10,
                    ToolTip = "Tocar ahora", Tag = path,
                    Background = Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xF9,0x73,0x16)),
                    BorderThickness = new Thickness(0),
                };
                btnPlayNow.Click += (_, _) => PlayClipNow((string)btnPlayNow.Tag!);
                Grid.SetColumn(btnPlayNow, 2);
                grid.Children.Add(btnPlayNow);

                var btnDel = new Button
                {
                    Content = "⏭", Width = 24, Height = 24, FontSize = 12,
                    ToolTip = "Quitar de la cola", Tag = idx,
                    Background = Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(120, 144, 144, 184)),
                    BorderThickness = new Thickness(0),
                };
                // Removes by the index captured in this render pass, then redraws, so each button
                // refers to the current list.
                btnDel.Click += (_, _) => { _commercialQueue.RemoveAt(idx); RenderCommercials(); };
                Grid.SetColumn(btnDel, 3);
                grid.Children.Add(btnDel);

                row.Child = grid;
                CommercialQueue.Children.Add(row);
            }
        }

        // Mezcla el audio del archivo con el jingle/comercial en curso y el micro en vivo, y lo
        // escribe como PCM f32le 44100/2 por el stdin de FFmpeg. El ritmo lo marcan los bloques
        // PCM del reproductor de jingles; la mezcla y la escritura corren en una tarea dedicada.
        private sealed class FileAudioMicMixer : IDisposable
        {
            /// <summary>
            /// The decoder for the video's audio track, disposed in Dispose after the writer has
            /// stopped.
            /// </summary>
            private readonly MediaFoundationReader _fileReader;
            /// <summary>
            /// The file audio after resampling to 44100 Hz, and after conversion to stereo when the
            /// source is mono.
            /// </summary>
            private readonly ISampleProvider _fileSample;
            private readonly Stream _stdin;
            /// <summary>
            /// The handler delegates are kept so that Dispose can unsubscribe the exact same
            /// instances.
            /// </summary>
            private readonly Action<byte[], int> _jingleHandler;
            private readonly Action<byte[], int> _micHandler;
            /// <summary>
            /// Holds incoming jingle-player blocks for the writer task. Its capacity is limited, so
            /// the backlog stays short.
            /// </summary>
            private readonly Channel<byte[]> _jingleQueue;
            private readonly Task _writerTask;
            private readonly CancellationTokenSource _cts = new();
            /// <summary>
            /// Volatile, because Dispose can be called from the UI thread while the writer runs on
            /// another thread.
            /// </summary>
            private volatile bool _disposed;
            /// <summary>
            /// The most recent microphone block. It is written by the microphone event and read by
            /// the writer with Volatile, and each mixed block uses whatever is newest.
            /// </summary>
            private byte[]? _lastMicPcm;
            /// <summary>
            /// Keeps a failing file reader from logging a warning for every block.
            /// </summary>
            private bool _fileReadWarned;

            public FileAudioMicMixer(string filePath, Stream stdin)
            {
                _stdin = stdin;
                _fileReader = new MediaFoundationReader(filePath);
                ISampleProvider sample = _fileReader.ToSampleProvider();
                // Resampling makes the file audio match the 44100 Hz rate declared for pipe:0 in
                // the FFmpeg arguments.
                sample = new WdlResamplingSampleProvider(sample, 44100);
                if (sample.WaveFormat.Channels == 1)
                    sample = new MonoToStereoSampleProvider(sample);
                _fileSample = sample;

                // With DropOldest and a capacity of 4, a slow writer loses the oldest blocks
                // instead of building up delay.
                _jingleQueue = Channel.CreateBounded<byte[]>(
                    new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest });
                // LongRunning asks for a dedicated thread. Unwrap returns the task of the async
                // loop itself, not the task that started it, so Dispose waits on the loop.
                _writerTask = Task.Factory.StartNew(() => WriterLoopAsync(_cts.Token), _cts.Token,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

                // A block that is only partly filled is trimmed to len. TryWrite never blocks the
                // jingle player's thread.
                _jingleHandler = (data, len) =>
                    _jingleQueue.Writer.TryWrite(len == data.Length ? data : data[..len]);
                RadioEngineService.Instance.JinglePlayer.PcmAvailable += _jingleHandler;

                // Only the newest microphone block is kept; older ones are replaced, not queued.
                _micHandler = (data, len) =>
                    Volatile.Write(ref _lastMicPcm, len == data.Length ? data : data[..len]);
                MicrophoneService.Instance.PcmAvailable += _micHandler;
            }

            /// <summary>
            /// Each jingle-player block is one tick: it sets how many file samples are read and
            /// mixed, then the mix is written to FFmpeg.
            /// </summary>
            private async Task WriterLoopAsync(CancellationToken ct)
            {
                try
                {
                    await foreach (var jingle in _jingleQueue.Reader.ReadAllAsync(ct))
                    {
                        // The block is read as 32-bit floats, 4 bytes each. The count covers both
                        // channels interleaved, and an empty block is skipped.
                        int samples = jingle.Length / 4;
                        if (samples <= 0) continue;

                        var fileBuf = new float[samples];
                        int read;
                        // Reads as many file samples as the block has. A short read near the end
                        // of the file leaves the rest silent. A read error is logged once and
                        // counts as 0 samples.
                        try { read = _fileSample.Read(fileBuf, 0, samples); }
                        catch (Exception ex)
                        {
                            read = 0;
                            if (!_fileReadWarned)
                            {
                                _fileReadWarned = true;
                                Log.Warning(ex, "TvVideoView: error leyendo audio del archivo en el mezclador — el audio quedará mudo el resto de la reproducción");
                            }
                        }

                        // Con comercial sonando, la música baja al 20% y el comercial se suma encima
                        bool commercial = AppState.TvCommercialPlaying;
                        // While a commercial plays, the file audio is scaled to 0.2 and the
                        // block's own samples are added on top. Otherwise the block only sets the
                        // timing.
                        float fileGain = commercial ? 0.2f : 1f;
                        float[]? commercialBuf = null;
                        if (commercial)
                        {
                            commercialBuf = new float[samples];
                            // Copies the block's bytes straight into floats, so the jingle PCM has
                            // to be in the same float format.
                            Buffer.BlockCopy(jingle, 0, commercialBuf, 0, jingle.Length);
                        }

                        float[]? micBuf = null;
                        var micPcm = Volatile.Read(ref _lastMicPcm);
                        // The microphone is mixed only while it is active. The copy is capped at
                        // the block length, and any shorter part stays silent.
                        if (micPcm != null && MicrophoneService.Instance.IsActive)
                        {
                            micBuf = new float[samples];
                            int bytes = Math.Min(micPcm.Length, jingle.Length);
                            Buffer.BlockCopy(micPcm, 0, micBuf, 0, bytes);
                        }

                        var mixed = new float[samples];
                        for (int n = 0; n < samples; n++)
                        {
                            // Samples past the end of the file read count as silence.
                            float v = (n < read ? fileBuf[n] : 0f) * fileGain;
                            if (commercialBuf != null) v += commercialBuf[n];
                            if (micBuf != null) v += micBuf[n];
                            // The sum is clamped to the range −1 to 1. For example, a file sample
                            // of 0.9 during a commercial gives 0.18, plus 0.5 from the commercial
                            // is 0.68, and adding 0.6 from the microphone gives 1.28, which clamps
                            // to 1.
                            mixed[n] = Math.Clamp(v, -1f, 1f);
                        }

                        // The floats are copied back to bytes in the same f32le layout that FFmpeg
                        // expects on pipe:0.
                        var output = new byte[mixed.Length * 4];
                        Buffer.BlockCopy(mixed, 0, output, 0, output.Length);
                        try
                        {
                            // Flush after every block, so FFmpeg gets audio at the pace of the
                            // jingle player.
                            _stdin.Write(output, 0, output.Length);
                            _stdin.Flush();
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "TvVideoView: error escribiendo audio mezclado al pipe de ffmpeg — deteniendo el mezclador");
                            // A write error, such as after FFmpeg has exited, ends the loop for
                            // good; later blocks stay in the queue without being written.
                            return;
                        }
                    }
                }
                catch (OperationCanceledException) { /* cierre normal */ }
            }

            /// <summary>
            /// Safe to call more than once. It stops the inputs first, then the loop, then the
            /// reader.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                // Unsubscribing first means no new blocks arrive while the loop is shutting down.
                RadioEngineService.Instance.JinglePlayer.PcmAvailable -= _jingleHandler;
                MicrophoneService.Instance.PcmAvailable -= _micHandler;
                // Cancelling ends ReadAllAsync at once. Completing the writer also closes the
                // channel for any late TryWrite.
                _cts.Cancel();
                _jingleQueue.Writer.TryComplete();
                // Waits up to one second for the loop, so the file reader is not disposed while
                // the loop may still be reading from it.
                try { _writerTask.Wait(1000); } catch { /* mejor esfuerzo */ }
                // Disposal errors are ignored, because the mixer is being thrown away.
                try { _fileReader.Dispose(); } catch { /* mejor esfuerzo */ }
            }
        }
    }
}
