/*
 * Shows a WPF statistics panel with live listener and viewer figures, an hourly peak bar chart, a
 * per-country breakdown and a CSV export, all read from AppState. The constructor subscribes
 * OnStatsRefreshed to AppState.StatsRefreshed and calls it once. Each refresh runs on the
 * dispatcher, fills the KPI tiles, then rebuilds the chart and the country list. A one-second
 * DispatcherTimer repaints only the uptime between refreshes. _peakListeners, _prevListeners and
 * _prevViewers persist across refreshes, so deltas and the peak badge compare against earlier
 * samples.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;
using StreamBoss.Services;
using MessageBox = System.Windows.MessageBox;

namespace StreamBoss.Views.Statistics;

public partial class StatisticsView : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _uptimeTimer;
    /// <summary>
    /// Highest listener count this view has seen; it only grows, fed by live counts in
    /// OnStatsRefreshed and by hourly peaks in RebuildChart.
    /// </summary>
    private int _peakListeners;
    /// <summary>
    /// -1 means no earlier sample, so the first refresh shows a delta of 0 instead of the whole
    /// count as an increase.
    /// </summary>
    private int _prevListeners = -1;
    private int _prevViewers = -1;

    public StatisticsView()
    {
        InitializeComponent();
        AppState.StatsRefreshed += OnStatsRefreshed;

        _uptimeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uptimeTimer.Tick += (_, _) => UpdateUptimeDisplay();
        _uptimeTimer.Start();

        // Initial paint, so the tiles are filled before the first StatsRefreshed event arrives.
        OnStatsRefreshed();
        // Detaching from the static event and stopping the timer on Unloaded keeps a removed view
        // from being updated or kept alive by AppState.
        Unloaded += (_, _) => { AppState.StatsRefreshed -= OnStatsRefreshed; _uptimeTimer.Stop(); };
    }

    private void UpdateUptimeDisplay()
    {
        // Without an on-air start time the tile shows a dash.
        if (AppState.OnAirSince is not { } startTime) { KpiUptime.Text = "—"; return; }
        var elapsed = DateTime.Now - startTime;
        // Hours come from TotalHours, so 26 hours shows "26h" rather than wrapping; for example 1h
        // 5m 30s gives "1h 05m" and 4m 7s gives "4m 07s".
        KpiUptime.Text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:D2}m"
            : $"{elapsed.Minutes}m {elapsed.Seconds:D2}s";
    }

    private void RebuildChart()
    {
        ChartBars.Items.Clear();

        var peaks = AppState.HourlyPeaks;
        // The loop below reads peaks[0] through peaks[23], so HourlyPeaks must hold at least 24
        // entries.
        var maxVal = peaks.Max();

        var currentPeak = maxVal;
        if (currentPeak > _peakListeners) _peakListeners = currentPeak;
        TxtPeakBadge.Text = _peakListeners > 0
            ? $"Pico: {_peakListeners:N0} oyentes"
            : "Sin datos de pico";

        if (maxVal > 0)
        {
            // The axis is five equal steps rounded up, so the top label can exceed the data; for
            // example maxVal 23 gives step 5 and labels 25, 20, 15, 10, 5.
            var step = (int)Math.Ceiling(maxVal / 5.0);
            YMax.Text = (step * 5).ToString();
            Y4.Text   = (step * 4).ToString();
            Y3.Text   = (step * 3).ToString();
            Y2.Text   = (step * 2).ToString();
            Y1.Text   = step.ToString();
        }
        else
        {
            YMax.Text = Y4.Text = Y3.Text = Y2.Text = Y1.Text = "—";
        }

        // With all-zero peaks the chart stays empty after the Clear above.
        if (maxVal == 0) return;

        var colorBar    = System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED);
        var colorAccent = System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16);
        var nowHour     = DateTime.Now.Hour;

        for (var h = 0; h < 24; h++)
        {
            var val       = peaks[h];
            // Bars scale to 140 px at the maximum, and nonzero values get at least 3 px so they
            // stay visible; for example maxVal 200 and val 50 give 35 px, val 1 gives 0.7 and is
            // raised to 3, and zero gets a 2 px stub.
            var barH      = val > 0 ? Math.Max(val * 140.0 / maxVal, 3) : 2;
            var isAccent  = h == nowHour;

            var bar = new Border
            {
                Width               = 18,
                Height              = barH,
                VerticalAlignment   = VerticalAlignment.Bottom,
                Margin              = new Thickness(2, 0, 2, 0),
                CornerRadius        = new CornerRadius(2, 2, 0, 0),
                Background          = new SolidColorBrush(isAccent ? colorAccent : colorBar),
                ToolTip             = $"{h:D2}:00 — {val} (radio+TV)"
            };

            // The glow is added only to the current hour's bar, and only when it has data.
            if (isAccent && val > 0)
                bar.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = colorAccent, BlurRadius = 8, Opacity = 0.7, ShadowDepth = 0
                };

            ChartBars.Items.Add(bar);
        }
    }

    private void CboRango_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before the named elements are
        // assigned; a null badge skips that case.
        if (TxtPeakBadge is null) return;

        if (CboRango.SelectedIndex > 0)
        {
            MessageBox.Show(
                "StreamBoss todavía no guarda historial de días anteriores — " +
                "por ahora la gráfica siempre muestra las horas de hoy.",
                "Historial no disponible",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // The range always snaps back to index 0; this raises SelectionChanged again, but that
        // second pass fails the index check and does nothing.
        CboRango.SelectedIndex = 0;
    }

    // Campo CSV entre comillas (también lo usa la exportación de Oyentes).
    internal static string CsvField(object? value)
    {
        // Null becomes an empty quoted field, and embedded quotes are doubled, so a"b is written
        // as "a""b".
        var s = value?.ToString() ?? string.Empty;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    private void BtnExportarCSV_Click(object sender, RoutedEventArgs e)
    {
        var listeners = AppState.ConnectedListeners;
        if (listeners.Count == 0)
        {
            MessageBox.Show("No hay datos de oyentes para exportar.");
            return;
        }

        var dlg      = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = $"estadisticas_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (dlg.ShowDialog() != true) return;

        // AppendLine uses Environment.NewLine, which matches the header's \r\n on Windows.
        var rows = new StringBuilder("IP,Pais,Bandera,Player,Bitrate,Duracion\r\n");
        // Duration is written unquoted as hh:mm:ss, and contains no commas.
        foreach (var l in listeners)
            rows.AppendLine($"{CsvField(l.Ip)},{CsvField(l.Country)},{CsvField(l.Flag)},{CsvField(l.Player)},{CsvField(l.Bitrate)},{l.Duration:hh\\:mm\\:ss}");

        try
        {
            // Write failures such as a locked file or a denied path are logged and shown to the
            // user instead of propagating.
            System.IO.File.WriteAllText(dlg.FileName, rows.ToString(), Encoding.UTF8);
            MessageBox.Show($"Exportado: {dlg.FileName}", "Exportar CSV", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "StatisticsView: fallo exportando CSV a {Path}", dlg.FileName);
            MessageBox.Show($"No se pudo exportar el archivo:\n{ex.Message}", "Exportar CSV",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnStatsRefreshed()
    {
        // The work is queued on the view's dispatcher, so the event can be raised from any thread.
        Dispatcher.InvokeAsync(() =>
        {
            // A null status counts as down, because null == false is false; only a non-null status
            // not starting with "Sin" counts as up.
            var serverOk = AppState.ServerStatus?.StartsWith("Sin", StringComparison.Ordinal) == false;
            var listeners = AppState.Listeners;
            var viewers   = AppState.TvViewers;

            if (listeners > _peakListeners) _peakListeners = listeners;

            KpiOyentes.Text = serverOk ? listeners.ToString("N0") : "—";

            if (serverOk && listeners > 0)
            {
                // The delta is measured against the previous refresh; for example 10 then 13 shows
                // "▲ +3" in green, and no change shows "EN VIVO".
                var oD = _prevListeners >= 0 ? listeners - _prevListeners : 0;
                KpiOyentesDelta.Text       = oD > 0 ? $"▲ +{oD}" : oD < 0 ? $"▼ {oD}" : "EN VIVO";
                KpiOyentesDelta.Foreground = new SolidColorBrush(
                    oD < 0 ? System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)
                           : System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
            }
            else
            {
                KpiOyentesDelta.Text       = serverOk ? "EN LÍNEA" : "OFFLINE";
                KpiOyentesDelta.Foreground = new SolidColorBrush(
                    serverOk ? System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)
                             : System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x88));
            }
            KpiOyentesLabel.Text = listeners == 1 ? "oyente activo" : "oyentes activos";

            KpiViewers.Text = serverOk ? viewers.ToString("N0") : "—";
            if (serverOk && viewers > 0)
            {
                // Same delta rule as listeners, but the increase and no-change cases keep the
                // orange colour.
                var vD = _prevViewers >= 0 ? viewers - _prevViewers : 0;
                KpiViewersDelta.Text       = vD > 0 ? $"▲ +{vD}" : vD < 0 ? $"▼ {vD}" : "RTMP";
                KpiViewersDelta.Foreground = new SolidColorBrush(
                    vD < 0 ? System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)
                           : System.Windows.Media.Color.FromRgb(0xFB, 0x92, 0x3C));
            }
            else
            {
                KpiViewersDelta.Text       = "RTMP";
                KpiViewersDelta.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFB, 0x92, 0x3C));
            }
            KpiViewersLabel.Text = viewers == 1 ? "viewer activo" : "viewers activos";

            // Samples are stored even when the server is down, so the next delta compares against
            // the latest values.
            _prevListeners = listeners;
            _prevViewers   = viewers;

            var countries = AppState.UniqueCountries;
            KpiCountries.Text      = serverOk && countries > 0 ? countries.ToString() : "—";
            // Unlike the main tile, this subtitle does not check serverOk.
            KpiCountriesDelta.Text = countries > 0 ? $"{countries} países" : "—";

            var listenersList = AppState.ConnectedListeners;
            if (listenersList.Count > 0)
            {
                // Average session length; for example sessions of 90 s and 30 s average to 60 s,
                // which shows "1m 00s".
                var avgSec = listenersList.Average(c => c.Duration.TotalSeconds);
                var avg    = TimeSpan.FromSeconds(avgSec);
                KpiSession.Text      = avg.TotalHours >= 1
                    ? $"{(int)avg.TotalHours}h {avg.Minutes:D2}m"
                    : avg.TotalMinutes >= 1
                        ? $"{avg.Minutes}m {avg.Seconds:D2}s"
                        : $"{avg.Seconds}s";
                KpiSessionDelta.Text = $"x̄ {listenersList.Count} conex.";
            }
            else
            {
                KpiSession.Text      = "—";
                KpiSessionDelta.Text = "sin datos";
            }

            var bw = AppState.BandwidthMbps;
            KpiBandwidth.Text      = serverOk && bw > 0 ? $"{bw:F2} Mbps" : "—";
            KpiBandwidthDelta.Text = serverOk && bw > 0 ? "Activo" : "—";

            UpdateUptimeDisplay();

            TxtLastUpdate.Text = $"Act. {DateTime.Now:HH:mm:ss}";

            RebuildChart();

            // Groups listeners by country, takes each group's flag from its first listener, and
            // sorts by count, highest first.
            var byCountry = listenersList
                .GroupBy(c => c.Country)
                .Select(g => new { Flag = g.First().Flag, Country = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count)
                .ToList();

            var total = byCountry.Sum(g => g.Count);
            // Each country's share of all connected listeners; for example 3 of 4 gives Pct 75 and
            // "75.0%". With no listeners, ItemsSource is set to null, which clears the list.
            CountryList.ItemsSource = total > 0
                ? byCountry.Select(g => (object)new
                {
                    g.Flag,
                    CountryName  = g.Country,
                    g.Count,
                    Pct          = g.Count / (double)total * 100,
                    PctLabel     = $"{g.Count / (double)total * 100:F1}%"
                }).ToList()
                : null;
        });
    }
}
