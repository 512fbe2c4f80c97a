/*
 * Shows live statistics read from the static AppState. Refresh fills the text fields and then
 * calls RebuildChart, which draws one bar per entry of HourlyPeaks. The constructor renders once,
 * then re-runs Refresh on every StatsRefreshed event until the window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StreamBoss.Services;

namespace StreamBoss.Views.Consola;

public partial class EstadisticasDialog : Window
{
    public EstadisticasDialog()
    {
        InitializeComponent();
        Refresh();
        AppState.StatsRefreshed += OnStatsRefreshed;
        // Detaching on Closed stops the static event from holding this window and from updating it
        // after it closes.
        Closed += (_, _) => AppState.StatsRefreshed -= OnStatsRefreshed;
    }

    private void OnStatsRefreshed()
    {
        // Invoke runs Refresh on this window's UI thread, so the controls are touched from their
        // own thread even when the event comes from another one.
        Dispatcher.Invoke(Refresh);
    }

    private void Refresh()
    {
        TxtKicker.Text   = AppState.IsOnAir ? "EN VIVO" : "FUERA DEL AIRE";
        TxtStatus.Text   = AppState.ServerStatus;
        TxtListeners.Text = (AppState.Listeners + AppState.TvViewers).ToString();
        TxtCountries.Text = AppState.UniqueCountries.ToString();
        TxtBandwidth.Text = $"{AppState.BandwidthMbps:0.##} Mbps";
        // Max throws on an empty sequence, so an empty list shows 0 instead.
        var ph = AppState.HourlyPeaks.Count > 0 ? AppState.HourlyPeaks.Max() : 0;
        TxtPeak.Text = ph.ToString();
        RebuildChart();
    }

    private void RebuildChart()
    {
        ChartBars.Items.Clear();
        var peaks = AppState.HourlyPeaks;
        var maxPeak = peaks.Count > 0 ? peaks.Max() : 0;

        // With no peaks, or only zeros, the chart stays empty; this also keeps the division below
        // from using zero.
        if (maxPeak == 0) return;

        var colorVioleta  = Color.FromRgb(124, 58, 237);
        var colorNaranja  = Color.FromRgb(249, 115, 22);
        var currentHour   = System.DateTime.Now.Hour;

        for (int i = 0; i < peaks.Count; i++)
        {
            var val = peaks[i];
            // Bars scale to 80 units for the largest value. With maxPeak 200, a value of 50 gives
            // 20, and a value of 1 gives 0.4, raised to 3. A zero gets a 2-unit stub.
            double height = val > 0 ? System.Math.Max(val * 80.0 / maxPeak, 3) : 2;
            // The bar whose index equals the local clock's hour is orange, the rest violet.
            var isCurrent = i == currentHour;

            var bar = new Border
            {
                Width = 12,
                Height = height,
                Margin = new Thickness(1.5, 0, 1.5, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Background = new SolidColorBrush(isCurrent ? colorNaranja : colorVioleta),
                ToolTip = $"{i:D2}:00 — {val} oyentes"
            };
            ChartBars.Items.Add(bar);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
