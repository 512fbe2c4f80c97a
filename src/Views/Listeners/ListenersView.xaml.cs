/*
 * Shows the current radio listeners and TV viewers as a table with summary figures, rebuilt each
 * time AppState raises StatsRefreshed and drawn once on construction. The constructor subscribes
 * to that static event and starts a one-second timer, and both are undone on Unloaded. Between
 * refreshes, the timer only updates the clock text and the average-session figure. Buttons export
 * the same AppState snapshot to CSV, clear ChatService's banned-IP list after confirmation, and
 * ask IcecastStatsService to disconnect the listener tied to a row.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;
using StreamBoss.Services;
using static StreamBoss.Views.Statistics.StatisticsView;

namespace StreamBoss.Views.Listeners;

public partial class ListenersView : UserControl
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds the rows from the last refresh; TickDurations only checks whether it is empty, so the
    /// timer leaves the average-session figure alone while the table is empty.
    /// </summary>
    private List<ListenerRow> _lastRows = new();

    public ListenersView()
    {
        InitializeComponent();

        AppState.StatsRefreshed += OnStatsRefreshed;

        // Cada segundo se refrescan la hora de actualización y el KPI de sesión
        // media a partir de AppState.ConnectedListeners, sin esperar a un nuevo
        // push de estadísticas.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => TickDurations();
        _timer.Start();

        // Draws once right away so the view shows the current AppState before the next push
        // arrives.
        OnStatsRefreshed();

        // AppState.StatsRefreshed es estático y vive mientras la app esté
        // abierta: sin esto, cada navegación que vuelve a montar esta vista
        // sumaría otra suscripción.
        Unloaded += (_, _) =>
        {
            AppState.StatsRefreshed -= OnStatsRefreshed;
            _timer.Stop();
        };
    }

    // Actualiza la hora y la sesión media de los oyentes conectados aunque el
    // backend no mande un push — basado en AppState.ConnectedListeners.
    private void TickDurations()
    {
        TxtListenersUpdateTime.Text = $"Actualizado {DateTime.Now:HH:mm:ss}";
        // When nothing is connected, the last text stays as it was, and the early returns also
        // avoid calling Average on an empty list, which would throw.
        if (_lastRows.Count == 0) return;

        var src = AppState.ConnectedListeners;
        if (src.Count == 0) return;

        var avg = TimeSpan.FromSeconds(src.Average(c => c.Duration.TotalSeconds));
        // This format differs from FormatAverage: 125 s gives "2m 05s" and 45 s gives "45s".
        KpiSesion.Text = avg.TotalMinutes >= 1 ? $"{(int)avg.TotalMinutes}m {avg.Seconds:D2}s" : $"{avg.Seconds}s";
    }

    // ── Exportar CSV ──────────────────────────────────────────────────────
    private void BtnExportar_Click(object sender, RoutedEventArgs e)
    {
        var snapshot = AppState.ConnectedListeners;
        // Export goes ahead if there are radio listeners or TV viewers, so the file may hold only
        // TV lines.
        if (snapshot.Count == 0 && AppState.TvViewers == 0)
        { MessageBox.Show("No hay oyentes conectados en este momento."); return; }

        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = $"oyentes_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (dlg.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder("Tipo,IP,Pais,Player,Bitrate,Duracion\r\n");
        foreach (var c in snapshot)
            sb.AppendLine($"MP3,{CsvField(c.Ip)},{CsvField(c.Country)},{CsvField(c.Player)},{CsvField(c.Bitrate)},{c.Duration:hh\\:mm\\:ss}");
        // TV viewers have no per-viewer data, so each one becomes a numbered placeholder line with
        // dashes in the other columns.
        for (int i = 1; i <= AppState.TvViewers; i++)
            sb.AppendLine($"TV,RTMP Viewer {i},—,RTMP,—,—");

        // File.WriteAllText puede lanzar (ruta sin permisos, unidad de red caída,
        // archivo bloqueado por Excel…): se avisa y se sigue.
        try
        {
            // Encoding.UTF8 writes a byte-order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            MessageBox.Show($"Exportado: {dlg.FileName}", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ListenersView: fallo exportando CSV a {Path}", dlg.FileName);
            MessageBox.Show($"No se pudo exportar el archivo:\n{ex.Message}", "Exportar",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Limpiar baneadas ──────────────────────────────────────────────────
    // Vacía la lista local de IPs baneadas que mantiene ChatService.
    private void BtnLimpiarBaneadas_Click(object sender, RoutedEventArgs e)
    {
        // The count serves both to skip the dialog when the list is empty and to show in the
        // confirmation text.
        int count = ChatService.Instance.BannedCount;
        if (count == 0)
        {
            MessageBox.Show("No hay IPs baneadas en este momento.",
                "Limpiar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show($"¿Limpiar {count} IP(s) baneada(s)?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        ChatService.Instance.ClearBanned();
        MessageBox.Show("Lista de IPs baneadas limpiada.",
            "Limpiar", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── Desconectar a un oyente puntual ───────────────────────────────────
    // Botón por fila en la tabla (Tag = ListenerRow). Desconecta la conexión
    // actual (admin/killclient) para que la persona no pueda seguir oyendo,
    // pero no le impide reconectarse después.
    private async void BtnBanIP_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ListenerRow row) return;

        // TV rows are made in OnStatsRefreshed with no Id, and they are turned away here before
        // the Id check, with a message specific to TV.
        if (row.StreamType == "TV")
        {
            MessageBox.Show("Los viewers de TV llegan por RTMP y el servidor no expone su IP individual — no es posible desconectar a uno en particular desde aquí.",
                "No disponible", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(row.Id))
        {
            MessageBox.Show("No se pudo identificar la conexión de este oyente (falta el ID de Icecast).",
                "No disponible", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"¿Desconectar a {row.Ip} de la transmisión?\n\nIcecast no ofrece un baneo por IP persistente sin acceso al servidor — la persona podría reconectarse.",
            "Desconectar oyente", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        var btn = (Button)sender;
        // The button stays disabled while the request is in flight, so repeated clicks cannot send
        // more disconnect calls for the same row.
        btn.IsEnabled = false;
        bool ok = await IcecastStatsService.Instance.KickListenerAsync(row.Id);
        btn.IsEnabled = true;

        // On success nothing is shown; only a false result leads to an error message pointing at
        // the admin password setting.
        if (!ok)
            MessageBox.Show("No se pudo desconectar al oyente (revisa la contraseña de administrador de Icecast en Ajustes).",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// The backgrounds use alpha 38 of 255, about 15% opacity, so the badge is a tint of the
    /// foreground colour; the brushes are static and shared by every instance.
    /// </summary>
    private static readonly Brush BgMp3 = new SolidColorBrush(Color.FromArgb(38, 124, 58, 237));
    private static readonly Brush FgMp3 = new SolidColorBrush(Color.FromRgb(167, 139, 250));
    private static readonly Brush BgTv  = new SolidColorBrush(Color.FromArgb(38, 249, 115, 22));
    private static readonly Brush FgTv  = new SolidColorBrush(Color.FromRgb(251, 146, 60));

    // ── Datos ─────────────────────────────────────────────────────────────

    private void OnStatsRefreshed()
    {
        // InvokeAsync moves the work onto this view's UI thread, so the handler can be raised from
        // any thread without touching controls off the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            // AppState.Listeners (radio) y TvViewers (TV) reflejan lo que se
            // está oyendo/viendo ahora mismo.
            int radioL  = AppState.Listeners;
            int tvL     = AppState.TvViewers;
            int total   = radioL + tvL;
            int paises  = AppState.UniqueCountries;
            var src     = AppState.ConnectedListeners;
            // Zero shows as a dash in the badge and KPIs, while TxtConnectedBadge2 and the footer
            // print the plain numbers, zero included.
            TxtConnectedBadge.Text = total > 0 ? $"{total:N0} conectados" : "— conectados";
            KpiRadio.Text  = radioL > 0 ? radioL.ToString("N0") : "—";
            KpiTV.Text     = tvL > 0    ? tvL.ToString("N0")    : "—";
            KpiPaises.Text = paises > 0 ? paises.ToString() : "—";
            KpiSesion.Text = src.Count > 0
                ? FormatAverage(TimeSpan.FromSeconds(src.Average(c => c.Duration.TotalSeconds)))
                : "—";
            TxtConnectedBadge2.Text = $"{total} en línea";
            TxtListenersUpdateTime.Text = $"Actualizado {DateTime.Now:HH:mm:ss}";

            var rows = new List<ListenerRow>();
            // Numbering runs on across both loops, so with 3 radio listeners the first TV row is
            // number 4.
            int i = 1;

            foreach (var c in src)
                rows.Add(new ListenerRow(i++.ToString(), c.Ip, c.Flag, c.Country,
                    c.Player, "MP3", string.IsNullOrWhiteSpace(c.Bitrate) ? "—" : c.Bitrate,
                    FormatDuration(c.Duration), BgMp3, FgMp3, c.Id));

            for (int v = 1; v <= tvL; v++)
                rows.Add(new ListenerRow(i++.ToString(), $"RTMP Viewer #{v}", "📺", "—",
                    "RTMP / HLS", "TV", "—", "—", BgTv, FgTv));

            _lastRows = rows;
            // An empty list is set as null, and the empty-state panel is shown instead.
            ListenerTable.ItemsSource = rows.Count > 0 ? rows : null;
            PanelEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Any status text that begins with "Sin" (ordinal, case-sensitive) counts as
            // disconnected, and the footer then shows the settings hint instead of the counts.
            bool connected = !AppState.ServerStatus.StartsWith("Sin", StringComparison.Ordinal);
            TxtFooterStatus.Text = connected
                ? $"Icecast: {radioL} oyente(s) radio  ·  RTMP: {tvL} viewer(s) TV  ·  {paises} país(es)"
                : "Servidor desconectado — configura en Ajustes > Servidor";
            // The polling interval in this text is fixed and is not read from any setting.
            TxtFooterRight.Text = $"Total: {total} conexión(es)  ·  Polling 5s";
        });
    }

    /// <summary>
    /// Under an hour it shows mm:ss from the Minutes and Seconds parts (125 s gives "02:05"); from
    /// an hour on it shows whole hours and minutes (3725 s gives "1h 02m").
    /// </summary>
    internal static string FormatDuration(TimeSpan d) =>
        d.TotalSeconds < 3600
            ? $"{d.Minutes:D2}:{d.Seconds:D2}"
            : $"{(int)d.TotalHours}h {d.Minutes:D2}m";

    // Sesión media en mm:ss, con las horas sumadas a los minutos (también la usa el Dashboard).
    internal static string FormatAverage(TimeSpan d) =>
        $"{(int)d.TotalMinutes:D2}:{d.Seconds:D2}";
}
