/*
 * Fills a dashboard view from shared `AppState` values and keeps it current. The constructor shows
 * the station name and server from settings and subscribes to three `AppState` events. It calls
 * each handler once so the current state appears straight away, and a 30-second timer refreshes
 * the uptime. Each handler queues its redraw on the view's dispatcher. When the view unloads, the
 * subscriptions are removed and the timer stops. The on-air and navigation buttons go through the
 * window's `MainViewModel`, while mute changes `AppState` and `RadioEngineService` directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.ViewModels;

namespace StreamBoss.Views.Dashboard
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// The display's finest unit is minutes, so a 30-second interval keeps the uptime at most
        /// half a minute behind.
        /// </summary>
        private readonly DispatcherTimer _uptimeTimer = new() { Interval = TimeSpan.FromSeconds(30) };

        public DashboardView()
        {
            InitializeComponent();

            var s = AppSettingsService.Instance.Current;
            TxtStationName.Text = !string.IsNullOrWhiteSpace(s.StationName) ? s.StationName : "StreamBoss";
            // The port is shown only with a host, e.g. host "radio.local" and port 8000 show as
            // "radio.local:8000". A blank host shows the fixed placeholder whatever the port is.
            TxtServerUrl.Text = !string.IsNullOrWhiteSpace(s.ActiveServerHost)
                ? $"{s.ActiveServerHost}:{s.ActiveServerPort}"
                : "stream.station-provider.example";

            // These events belong to `AppState`, not to this view, so the subscriptions keep this
            // view reachable until the `Unloaded` handler removes them.
            AppState.StatsRefreshed += OnStatsRefreshed;
            AppState.NowPlayingChanged += OnNowPlayingChanged;
            AppState.MuteChanged += OnMuteChanged;

            _uptimeTimer.Tick += (_, _) => TickUptime();
            _uptimeTimer.Start();
            // Called directly so the uptime shows at once instead of after the first 30-second
            // tick.
            TickUptime();

            // Runs each handler once so the view reflects the current state without waiting for
            // the next event.
            OnStatsRefreshed();
            OnNowPlayingChanged();
            OnMuteChanged();

            // Detaching here is what stops the events and the timer from driving a view that is no
            // longer shown.
            Unloaded += (_, _) =>
            {
                AppState.StatsRefreshed -= OnStatsRefreshed;
                AppState.NowPlayingChanged -= OnNowPlayingChanged;
                AppState.MuteChanged -= OnMuteChanged;
                _uptimeTimer.Stop();
            };
        }

        private void OnStatsRefreshed()
        {
            // Queues the work on the view's dispatcher, so the event can be raised from any thread
            // while the controls are only touched on their own thread.
            Dispatcher.InvokeAsync(() =>
            {
                // Reads each value once, so every panel in this pass shows the same numbers.
                var listeners = AppState.Listeners;
                var connected = AppState.ConnectedListeners;
                var countries = AppState.UniqueCountries;
                var viewers = AppState.TvViewers;

                // ── Hero panel ──────────────────────────────────
                TxtHeroOyentes.Text = listeners > 0 ? listeners.ToString("N0") : "—";
                // Zero or negative counts show a dash. "N0" adds group separators in the current
                // culture, e.g. 1234 becomes "1,234" in en-US.
                TxtHeroPaises.Text  = countries > 0 ? countries.ToString()     : "—";

                // ── KPI grid ────────────────────────────────────
                KpiBandwidthDash.Text = AppState.BandwidthMbps > 0
                    ? $"{AppState.BandwidthMbps:F1} Mbps" : "—";
                KpiOyentes.Text = listeners > 0 ? listeners.ToString("N0") : "—";
                KpiViewers.Text = viewers > 0 ? viewers.ToString("N0") : "—";
                // The delta is cleared on every refresh.
                KpiOyentesDelta.Text = "";
                KpiPaises.Text = countries > 0 ? countries.ToString() : "—";
                // The count is checked first because `Average` throws on an empty sequence. For
                // sessions of 60 s and 120 s, 90 s is passed to `FormatAverage`.
                KpiSesionPromedio.Text = connected.Count > 0
                    ? Listeners.ListenersView.FormatAverage(TimeSpan.FromSeconds(connected.Average(c => c.Duration.TotalSeconds)))
                    : "—";

                // ── On-air pill + master button ──────────────────
                var onAir = AppState.IsOnAir;
                // Green when on air and red otherwise. The same colour decides the badge text, the
                // dot and the pill below.
                var onAirColor    = onAir ? Color.FromRgb(34, 197, 94) : Color.FromRgb(239, 68, 68);
                // The same colours at alpha 34 of 255 give a faint tinted background.
                var onAirColorBg  = onAir ? Color.FromArgb(34, 34, 197, 94) : Color.FromArgb(34, 239, 68, 68);

                TxtOnAirBadge.Text = onAir ? "EN VIVO" : "OFFLINE";
                TxtOnAirBadge.Foreground = new SolidColorBrush(onAirColor);
                EllipseOnAirDot.Fill     = new SolidColorBrush(onAirColor);
                BorderOnAirPill.Background = new SolidColorBrush(onAirColorBg);

                TxtOnAirBtn.Text = onAir ? "TRANSMITIENDO" : "ON AIR";
                TxtOnAirSub.Text = onAir ? "Detener transmisión" : "Activar transmisión";

                // The alphas differ by state: 128 for the border and 32 for the fill when on air,
                // 80 and 20 when off.
                var btnBorderColor = onAir ? Color.FromArgb(128, 34, 197, 94) : Color.FromArgb(80, 239, 68, 68);
                var btnBgColor     = onAir ? Color.FromArgb(32, 34, 197, 94) : Color.FromArgb(20, 239, 68, 68);
                BorderBtnOnAir.BorderBrush = new SolidColorBrush(btnBorderColor);
                BorderBtnOnAir.Background  = new SolidColorBrush(btnBgColor);

                // ── Active listeners panel ───────────────────────
                TxtListenerCount.Text = connected.Count > 0 ? $"{connected.Count} en línea ahora"
                    : onAir ? "sin oyentes activos" : "configura el servidor en Ajustes";

                // The rows are rebuilt from scratch on each refresh, so clearing first keeps old
                // rows from piling up.
                PanelListeners.Children.Clear();
                TxtNoListeners.Visibility = connected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // At most nine rows are drawn. With 15 listeners, the first nine in `AppState`
                // order appear, while the count text still says 15.
                foreach (var c in connected.Take(9))
                    PanelListeners.Children.Add(BuildListenerRow(c));
            });
        }

        private void OnNowPlayingChanged()
        {
            Dispatcher.InvokeAsync(() =>
            {
                var title  = AppState.NowPlayingTitle;
                var artist = AppState.NowPlayingArtist;
                // A null or whitespace title or artist falls back to placeholder text.
                TxtNowTitle.Text  = !string.IsNullOrWhiteSpace(title)  ? title  : "Sin reproducción activa";
                TxtNowArtist.Text = !string.IsNullOrWhiteSpace(artist) ? artist : "—";
            });
        }

        private void OnMuteChanged()
        {
            Dispatcher.InvokeAsync(() =>
            {
                var muted = AppState.IsMuted;
                TxtMuteIcon.Text  = muted ? "\uE74F" : "\uE767"; // Mute / Volume
                TxtMuteLabel.Text = muted ? "Activar audio" : "Silenciar";
            });
        }

        private void TickUptime()
        {
            // With no start time the uptime shows a dash.
            if (AppState.OnAirSince is not DateTime since)
            {
                KpiUptime.Text = "—";
                return;
            }
            // Uses local time, so `OnAirSince` has to be local too for the difference to be right.
            var elapsed = DateTime.Now - since;
            // A whole day or more shows "1d 5h", one hour or more shows "2h 7m", and otherwise
            // only minutes show, so under a minute reads "0m".
            if (elapsed.TotalDays >= 1)
                KpiUptime.Text = $"{(int)elapsed.TotalDays}d {elapsed.Hours}h";
            else if (elapsed.TotalHours >= 1)
                KpiUptime.Text = $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
            else
                KpiUptime.Text = $"{elapsed.Minutes}m";
        }

        // ── Helpers ────────────────────────────────────────────

        private static UIElement BuildListenerRow(ConnectedListener c)
        {
            // The row has three columns: a fixed 22-pixel flag, the country taking the remaining
            // width with an ellipsis, and stats sized to their content.
            var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var flag = new TextBlock { Text = c.Flag, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            var country = new TextBlock
            {
                Text = c.Country, FontSize = 12,
                Foreground = Application.Current.TryFindResource("BrText") as Brush ?? Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // `mm\:ss` shows only the minutes and seconds components of the duration, e.g. 5 min 7
            // s becomes "05:07". The brushes fall back to white or gray when the resource is
            // missing or is not a Brush.
            var stats = new TextBlock
            {
                Text = $"{c.Duration:mm\\:ss} · {c.Bitrate}", FontSize = 11,
                Foreground = Application.Current.TryFindResource("BrTextMuted") as Brush ?? Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
            };

            Grid.SetColumn(flag, 0);
            Grid.SetColumn(country, 1);
            Grid.SetColumn(stats, 2);
            row.Children.Add(flag);
            row.Children.Add(country);
            row.Children.Add(stats);
            return row;
        }

        // ── Click handlers ─────────────────────────────────────

        private void Navigate(string id)
        {
            // Does nothing when the control has no window or the window's `DataContext` is not a
            // `MainViewModel`.
            if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
                vm.NavigateCommand.Execute(id);
        }

        private void BtnBanner_Click(object sender, MouseButtonEventArgs e)
        {
            // Shell execute hands the URL to the system's default handler. Any exception from
            // launching is discarded, so the click then has no effect.
            try { Process.Start(new ProcessStartInfo("https://station-provider.example") { UseShellExecute = true }); }
            catch { }
        }

        private void BtnMasterOnAir_Click(object sender, RoutedEventArgs e)
        {
            // This follows the same lookup as `Navigate`, but runs the on-air toggle with no
            // parameter.
            if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
                vm.ToggleOnAirCommand.Execute(null);
        }

        /// <summary>
        /// The id string is passed unchanged to `NavigateCommand`.
        /// </summary>
        private void BtnMasterTV_Click(object sender, RoutedEventArgs e) => Navigate("TvVideo");

        private void BtnMasterRadio_Click(object sender, RoutedEventArgs e) => Navigate("RadioDJ");

        private void BtnSilenciar_Click(object sender, RoutedEventArgs e)
        {
            // Flips the current mute flag and records it in `AppState` before touching the engine
            // volume.
            var mute = !AppState.IsMuted;
            AppState.SetMute(mute);
            var engine = RadioEngineService.Instance;
            if (mute)
            {
                // The volume is stored before being zeroed so that unmuting can restore it.
                AppState.SavedMasterVolume = engine.MasterVolume;
                engine.MasterVolume = 0f;
            }
            else
            {
                // A stored volume of 0 or less, e.g. after muting at zero volume, restores to 1
                // instead of staying silent.
                engine.MasterVolume = AppState.SavedMasterVolume > 0f ? AppState.SavedMasterVolume : 1f;
            }
        }
    }
}
