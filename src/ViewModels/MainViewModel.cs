/*
 * Drives the main window: it holds the sidebar menu, swaps the shown view when a menu entry,
 * command or outside request picks a section, and starts or stops the broadcast. Navigation always
 * goes through NavigateTo, which builds a fresh view, remembers the last section that opened and
 * syncs SelectedNav so the sidebar highlight follows. Each SelectedNav change feeds back into
 * OnSelectedNavChanged, whose view-name check ends that loop. Static services supply the station
 * settings and raise events that are marshalled onto the UI dispatcher, while ToggleOnAir drives
 * the streaming engine and publishes the resulting status.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Views.Consola;
using StreamBoss.Views.Dashboard;
using StreamBoss.Views.MediaLibrary;
using StreamBoss.Views.LiveChat;
using StreamBoss.Views.Settings;
using StreamBoss.Views.SocialMedia;
using StreamBoss.Views.Commercials;
using StreamBoss.Views.Jingles;
using StreamBoss.Views.Requests;
using StreamBoss.Views.RadioDJ;
using StreamBoss.Views.CartWall;
using StreamBoss.Views.Pricing;
using StreamBoss.Views.Statistics;
using StreamBoss.Views.Schedule;
using StreamBoss.Views.VideoPlayer;
using StreamBoss.Views.Listeners;
using StreamBoss.Views.TvVideo;
using StreamBoss.Views.StreamBossTV;
using StreamBoss.Views.RemoteControl;
using Serilog;

namespace StreamBoss.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private NavItem? _selectedNav;

    /// <summary>
    /// Sidebar entries in display order. Separators carry ids starting with "_sep", which
    /// navigation ignores. Every other Id has a case in NavigateTo, and the check in
    /// OnSelectedNavChanged relies on the view type being named Id plus "View".
    /// </summary>
    public ObservableCollection<NavItem> NavItems { get; } = new()
    {
        new NavItem { Id = "Dashboard", Label = "Dashboard", Icon = "\uE80F" },
        new NavItem { Id = "Estudio", Label = "Estudio", Icon = "\uE90A" },
        new NavItem { Id = "Consola", Label = "Consola", Icon = "\uE9E9" },
        new NavItem { Id = "CartWall", Label = "Cart Wall", Icon = "\uE80A" },

        new NavItem { IsSeparator = true, Id = "_sepEmision", Label = "EMISIÓN", Icon = "" },
        new NavItem { Id = "TvVideo", Label = "Canales TV", Icon = "\uE7F4" },
        new NavItem { Id = "VideoPlayer", Label = "Video Player", Icon = "\uE768" },
        new NavItem { Id = "StreamBossTV", Label = "StreamBoss TV", Icon = "\uE714" },
        new NavItem { Id = "SocialMedia", Label = "Redes Sociales", Icon = "\uE72D" },
        new NavItem { Id = "LiveChat", Label = "Chat en vivo", Icon = "\uE8F2" },

        new NavItem { IsSeparator = true, Id = "_sepContenido", Label = "CONTENIDO", Icon = "" },
        new NavItem { Id = "MediaLibrary", Label = "Biblioteca", Icon = "\uE8D6" },
        new NavItem { Id = "Schedule", Label = "Programación", Icon = "\uE787" },
        new NavItem { Id = "Commercials", Label = "Comerciales", Icon = "\uE8EC" },
        new NavItem { Id = "Jingles", Label = "Jingles", Icon = "\uE7F5" },

        new NavItem { IsSeparator = true, Id = "_sepAudiencia", Label = "AUDIENCIA", Icon = "" },
        new NavItem { Id = "Statistics", Label = "Estadísticas", Icon = "\uE9D9" },
        new NavItem { Id = "Listeners", Label = "Oyentes", Icon = "\uE716" },
        new NavItem { Id = "Requests", Label = "Peticiones", Icon = "\uE8BD" },

        new NavItem { IsSeparator = true, Id = "_sepSistema", Label = "SISTEMA", Icon = "" },
        new NavItem { Id = "RemoteControl", Label = "Control Remoto", Icon = "\uE74A" },
        new NavItem { Id = "Pricing", Label = "Planes y Precios", Icon = "\uE735", Badge = "NEW" },
        new NavItem { Id = "Settings", Label = "Ajustes", Icon= "\uE713" },
    };

    /// <summary>
    /// Time of day refreshed by the one-second timer, not elapsed air time.
    /// </summary>
    [ObservableProperty] private string _liveTime = "00:00:00";
    [ObservableProperty] private bool   _isOnAir;
    [ObservableProperty] private string _stationName = "StreamBoss FM 99.9";
    [ObservableProperty] private string _streamQuality = "1080p60";

    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Last section that opened successfully, used to put the sidebar selection back when a view
    /// fails to build.
    /// </summary>
    private string _currentNavId = "Dashboard";
    /// <summary>
    /// True for the whole run of ToggleOnAir, including while it awaits the engine.
    /// </summary>
    private bool _togglingOnAir;

    public MainViewModel()
    {
        // Backing fields are set directly because nothing is bound yet. A blank station name falls
        // back to the default label.
        var s = StreamBoss.Services.AppSettingsService.Instance.Current;
        _stationName   = string.IsNullOrWhiteSpace(s.StationName) ? "StreamBoss FM 99.9" : s.StationName;
        _streamQuality = "128kbps · MP3";

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => LiveTime = DateTime.Now.ToString("HH:mm:ss");
        _clock.Start();

        // Handlers hop onto the application's dispatcher before touching bound properties. When
        // Application.Current is null the update is skipped.
        AppState.StatsRefreshed += () =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                IsOnAir = AppState.IsOnAir);

        // Refrescar nombre de la estación cuando se guardan los ajustes.
        StreamBoss.Services.AppSettingsService.SettingsSaved += () =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                var cur = StreamBoss.Services.AppSettingsService.Instance.Current;
                StationName = string.IsNullOrWhiteSpace(cur.StationName)
                    ? "StreamBoss FM 99.9" : cur.StationName;
            });

        // Cualquier vista puede pedir navegación por Id (ej: desde Settings).
        AppState.NavigationRequested += id =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => NavigateTo(id));

        NavigateTo("Dashboard");
    }

    partial void OnSelectedNavChanged(NavItem? value)
    {
        if (value == null || string.IsNullOrEmpty(value.Id) || value.IsSeparator) return;
        // Skips rebuilding when the view on screen already belongs to this entry, for example Id
        // "Settings" with a SettingsView shown. This stops NavigateTo's own SelectedNav assignment
        // from navigating again.
        if ((CurrentView?.GetType().Name ?? "") == value.Id + "View") return;
        NavigateTo(value.Id);
    }

    [RelayCommand]
    private void Navigate(string? id)
    {
        // Empty and separator ids are ignored, as in OnSelectedNavChanged.
        if (string.IsNullOrEmpty(id) || id.StartsWith("_sep")) return;
        NavigateTo(id);
        SelectedNav = System.Linq.Enumerable.FirstOrDefault(NavItems, n => n.Id == id);
    }

    private void NavigateTo(string id)
    {
        object view;
        try
        {
            // A new view is built on every call, so a page keeps no state between visits. An
            // unknown id shows DashboardView, but _currentNavId still records that id and
            // SelectedNav becomes null because no entry matches.
            view = id switch
            {
                "Dashboard"       => new DashboardView(),
                "Estudio"         => new StreamBoss.Views.Estudio.EstudioView(),
                "Consola"         => new ConsolaView(),
                "RadioDJ"         => new RadioDJView(),
                "CartWall"        => new CartWallView(),
                "TvVideo"         => new TvVideoView(),
                "Schedule"        => new ScheduleView(),
                "MediaLibrary"    => new MediaLibraryView(),
                "Commercials"     => new CommercialsView(),
                "Jingles"         => new JinglesView(),
                "LiveChat"        => new LiveChatView(),
                "SocialMedia"     => new SocialMediaView(),
                "Statistics"      => new StatisticsView(),
                "Listeners"       => new ListenersView(),
                "Requests"        => new RequestsView(),
                "VideoPlayer"     => new VideoPlayerView(),
                "StreamBossTV"    => new StreamBossTVView(),
                "Pricing"         => new PricingView(),
                "RemoteControl"   => new RemoteControlView(),
                "Settings"        => new SettingsView(),
                _                 => new DashboardView()
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "No se pudo navegar a {Id}", id);
            System.Windows.MessageBox.Show(
                "No se pudo abrir esta sección:\n" + ex.Message,
                "Error de navegación", MessageBoxButton.OK, MessageBoxImage.Error);
            // Moving the highlight back to the previous entry leaves the old view in place, and
            // the name check in OnSelectedNavChanged prevents a retry. _currentNavId is not
            // updated on failure.
            SelectedNav = System.Linq.Enumerable.FirstOrDefault(NavItems, n => n.Id == _currentNavId);
            return;
        }
        _currentNavId = id;
        // CurrentView is set before SelectedNav so the resulting OnSelectedNavChanged call already
        // sees the new view and returns.
        CurrentView = view;
        SelectedNav = System.Linq.Enumerable.FirstOrDefault(NavItems, n => n.Id == id);
        AppState.RaiseViewChanged();
    }

    [RelayCommand]
    private async Task ToggleOnAir()
    {
        if (_togglingOnAir) return;   // guard against rapid double-click
        // Set before the first await, so a click that arrives while the engine connects returns at
        // once. The finally block clears it on every exit, including a cancelled dialog.
        _togglingOnAir = true;
        try
        {
            if (IsOnAir)
            {
                StreamBoss.Services.RadioEngineService.Instance.StopStreaming();
                IsOnAir = false;
                // Publishes zeroed stats with the offline flag so AppState consumers see that the
                // station has stopped.
                StreamBoss.Services.AppState.UpdateStats(0, 0, 0, 0, false, "Sin conexión");
                return;
            }

            var s = StreamBoss.Services.AppSettingsService.Instance.Current;

            // Plan B: si no hay configuración de servidor, abrir el wizard.
            if (string.IsNullOrWhiteSpace(s.ActiveServerHost) ||
                string.IsNullOrWhiteSpace(s.ActiveServerPassword))
            {
                // The wizard starts from the current settings. Only a confirmed dialog continues,
                // and its result replaces s for this start attempt.
                var dlg = new StreamBoss.Views.ConfigureServerDialog(s)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                if (dlg.ShowDialog() != true) return;
                s = dlg.ResultSettings!;
            }

            bool ok = await StreamBoss.Services.RadioEngineService.Instance.StartStreamingAsync(s);
            // IsOnAir follows the engine's result, so a failed connection leaves the station off
            // air.
            IsOnAir = ok;
            StreamBoss.Services.AppState.UpdateStats(0, 0, 0, 0, ok, ok ? "Transmitiendo" : "Error de conexión");
            if (!ok)
            {
                // Mostrar el motivo exacto en el diálogo, no solo un mensaje genérico.
                string detail     = StreamBoss.Services.RadioEngineService.Instance.LastStreamError;
                // A blank error adds no detail line, so the dialog shows only the generic hint.
                string detailLine = string.IsNullOrWhiteSpace(detail) ? "" : $"\n\nDetalle: {detail}";
                System.Windows.MessageBox.Show(
                    "No se pudo conectar al servidor.\nRevisa los datos en Ajustes > Servidor." + detailLine,
                    "Error de conexión",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            _togglingOnAir = false;
        }
    }
}
