using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using Serilog;

namespace StreamBoss;

public partial class App : Application
{
    private static readonly string[] AudioExts = { ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac", ".wma", ".opus" };
    private static readonly string[] VideoExts = { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".ts", ".m4v", ".wmv" };

    protected override void OnStartup(StartupEventArgs e)
    {
        // Brushes are added before base.OnStartup so that anything it raises can already resolve
        // them as resources.
        RegisterBrushes();
        base.OnStartup(e);
        // Logging is set up before the handlers below, so their first Log call already writes to
        // the file sink.
        ConfigureLogging();

        // Captura global de errores para no silenciar fallos de consola/handlers.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error(ex.Exception, "Error no controlado en UI");
            MessageBox.Show("Error inesperado:\n" + ex.Exception.Message,
                "StreamBoss — Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the application running after the dialog instead of
            // terminating.
            ex.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            Log.Fatal(ex.ExceptionObject as Exception,
                "Error no controlado fuera del hilo de UI (terminando={Terminating})", ex.IsTerminating);
            // The process may be going down (IsTerminating), so the file sink is flushed here or
            // the fatal entry can be lost.
            Log.CloseAndFlush();
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Log.Error(ex.Exception, "Excepción no observada en una Task de fondo");
            // SetObserved stops the exception from escalating under the runtime's unobserved-task
            // policy.
            ex.SetObserved();
        };

        AppSettingsService.Instance.Load();

        // Mata cualquier ffmpeg de una sesión anterior que quedó huérfano:
        // sus pipes stdin abiertos retienen al mic.
        KillOrphanedBundledFfmpeg();

        // Inicializa el motor nativo de LibVLC (necesario para LibVLCSharp WPF).
        try { LibVLCSharp.Shared.Core.Initialize(); }
        catch (Exception ex) { Log.Warning(ex, "LibVLC Core.Initialize() falló — funciones de video no disponibles"); }

        // Reading Instance forces each singleton to be built now, on the UI thread, so their
        // dispatcher timers bind to the UI dispatcher.
        _ = RadioEngineService.Instance;
        _ = AuxPlayerService.Instance;
        _ = CommercialsSchedulerService.Instance; // su DispatcherTimer, en el hilo de la UI

        // ── Command line arg: open file ─────────────
        if (e.Args.Length > 0 && !string.IsNullOrWhiteSpace(e.Args[0]))
            ScheduleOpenFile(e.Args[0]);

        // The lambda below captures this same settings object, so it reads whatever it holds when
        // the queued work runs.
        var cfg = AppSettingsService.Instance.Current;

        MicrophoneService.Instance.Gain = MicrophoneService.VolumePercentToGain(cfg.MicrophoneVolume);
        // Settings store 0–100; the engine takes 0–1, so 80 becomes 0.8.
        RadioEngineService.Instance.MusicVolume = cfg.MusicVolume / 100f;

        // Post background work so it runs after Dispatcher.Run() is active.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // A blank host or a port of 0 or less means no server is configured, and stats polling
            // is not started.
            if (!string.IsNullOrWhiteSpace(cfg.ActiveServerHost) && cfg.ActiveServerPort > 0)
            {
                IcecastStatsService.Instance.Configure(
                    cfg.ActiveServerHost, cfg.ActiveServerPort,
                    cfg.ActiveServerMountpoint, cfg.ActiveServerPassword);
                IcecastStatsService.Instance.Start();
            }

            if (!string.IsNullOrWhiteSpace(cfg.PlatformStreamKey) &&
                !string.IsNullOrWhiteSpace(cfg.PlatformApiToken))
            {
                PlatformSyncService.Instance.Configure(
                    cfg.PlatformApiBase, cfg.PlatformStreamKey, cfg.PlatformApiToken);
                PlatformSyncService.Instance.Start();
            }

            if (!string.IsNullOrWhiteSpace(cfg.YouTubeLiveChatId) &&
                !string.IsNullOrWhiteSpace(cfg.YouTubeApiKey))
                ChatService.Instance.ConnectYouTube(cfg.YouTubeLiveChatId, cfg.YouTubeApiKey);

            // No scan starts when both folder lists are empty.
            if (cfg.AutoScanOnStartup && cfg.MusicFolders.Count + cfg.VideoFolders.Count > 0)
                _ = ScanLibraryAsync(cfg); // fire-and-forget
        });

        Log.Information("StreamBoss iniciado — v1.0.0");
    }

    /// <summary>
    /// Mata procesos ffmpeg cuyo ejecutable es uno de los incluidos junto a la aplicación.
    /// Un crash o cierre forzado de una sesión anterior puede dejar uno corriendo sin que
    /// nadie lo mate, y sus pipes stdin abiertos retienen al mic.
    /// </summary>
    private static void KillOrphanedBundledFfmpeg()
    {
        try
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Paths are normalised with GetFullPath and compared case-insensitively so they match
            // the MainModule path of a running ffmpeg.
            var bundled = new HashSet<string?>(new[]
            {
                Path.Combine(appDir, @"ffmpeg\ffmpeg.exe"),
                Path.Combine(appDir, @"ffmpeg\bin\ffmpeg.exe"),
                Path.Combine(appDir, "ffmpeg.exe"),
            }.Select(p => Path.GetFullPath(p)), StringComparer.OrdinalIgnoreCase);

            foreach (var p in System.Diagnostics.Process.GetProcessesByName("ffmpeg"))
            {
                try
                {
                    string? path = null;
                    // MainModule can throw for processes this one cannot inspect; those keep a
                    // null path and are left running.
                    try { path = p.MainModule?.FileName; } catch { }
                    if (path != null && bundled.Contains(path))
                    {
                        Log.Warning("App: matando ffmpeg huérfano de una sesión anterior (PID {Pid}, {Path})", p.Id, path);
                        // The whole tree is killed so that child processes do not keep the pipes
                        // open.
                        p.Kill(entireProcessTree: true);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch (Exception ex) { Log.Warning(ex, "App: fallo limpiando procesos ffmpeg huérfanos"); }
    }

    private void RegisterBrushes()
    {
        // SolidColorBrush directo.
        static SolidColorBrush Rgb(byte r, byte g, byte b) =>
            new(Color.FromRgb(r, g, b));
        static SolidColorBrush Argb(byte c, byte r, byte g, byte b) =>
            new(Color.FromArgb(c, r, g, b));

        // Gradiente diagonal (135deg) para badges LIVE / REC.
        static LinearGradientBrush Grad(Color from, Color to)
        {
            var g = new LinearGradientBrush(from, to,
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            // Frozen brushes cannot change and can be shared across threads.
            g.Freeze();
            return g;
        }
        // Splits 0xRRGGBB into channels, e.g. 0x17162E gives R=23, G=22, B=46.
        static Color Hex(uint v) => Color.FromRgb(
            (byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));

        var r = Resources;

        // Fondos (navy de la referencia, ya NO grises puros).
        r["BrBg"]        = Rgb(10, 10, 20);
        r["BrSidebar"]   = Rgb(12, 12, 24);
        r["BrTopbar"]    = Rgb(12, 12, 24);
        r["BrCard"]      = Grad(Hex(0x17162E), Hex(0x121020));
        r["BrCardHover"] = Grad(Hex(0x201E3C), Hex(0x17152B));
        r["BrCardElev"]  = Grad(Hex(0x1E1B3A), Hex(0x16122A));
        r["BrBorder"]    = Rgb(42, 42, 79);
        r["BrBorderLt"]  = Rgb(58, 58, 110);

        // Acento violeta (primario / identidad).
        r["BrAccent"]     = Rgb(139, 92, 246);
        r["BrAccentDk"]   = Rgb(109, 40, 217);
        r["BrAccentLt"]   = Rgb(196, 181, 253);
        r["BrAccentGrad"] = Grad(Hex(0x7C3AED), Hex(0xA855F7));

        // Naranja (locutor / vivo / aire).
        r["BrOrange"]     = Rgb(251, 127, 30);
        r["BrOrangeDk"]   = Rgb(194, 87, 14);
        r["BrOrangeLt"]   = Rgb(253, 160, 74);
        r["BrOrangeGrad"] = Grad(Hex(0xF97316), Hex(0xFBBF24));

        // Estado / cues.
        r["BrRed"]    = Rgb(244, 86, 86);
        r["BrGreen"]  = Rgb(45, 212, 110);
        r["BrYellow"] = Rgb(245, 158, 11);
        r["BrBlue"]   = Rgb(59, 130, 246);
        r["BrCyan"]   = Rgb(34, 211, 238);
        r["BrPink"]   = Rgb(236, 72, 153);

        // Gradientes de insignias: LIVE rojo→naranja, REC verde/teal.
        r["BrRedGrad"]    = Grad(Hex(0xEF4444), Hex(0xF97316));
        r["BrGreenGrad"]  = Grad(Hex(0x10B981), Hex(0x34D399));
        r["BrDarkGrad"]   = Grad(Hex(0x12121F), Hex(0x0A0A14));

        // Texto.
        r["BrText"]      = Rgb(241, 241, 251);
        r["BrTextMuted"] = Rgb(154, 154, 198);
        r["BrTextDis"]   = Rgb(85, 85, 120);

        // Transparente.
        r["BrTransparent"] = new SolidColorBrush(Colors.Transparent);

        // Brochas de acento sólido (para efectos/estados que antes usaban rgba inline).
        r["BrAccentGlow2"]   = Argb(42, 139, 92, 246);
        r["BrAccentSubtle"]  = Argb(82, 139, 92, 246);
        r["BrAccentSubtle2"] = Argb(58, 139, 92, 246);
        r["BrRedSubtle"]     = Argb(38, 244, 86, 86);
        r["BrGreenSubtle"]   = Argb(38, 45, 212, 110);
        r["BrYellowSubtle"]  = Argb(38, 245, 158, 11);
        r["BrOrangeSubtle"]  = Argb(38, 251, 127, 30);
        r["BrWhite"]         = Rgb(255, 255, 255);     // para fondos fantasma con opacidad
        r["BrNavHover"]      = Rgb(30, 30, 58);        // hover sutil de nav
        r["BrScrollThumb"]   = Rgb(68, 68, 112);       // thumb de scroll
        r["BrTrackBg"]       = Rgb(42, 42, 74);        // fondo de pista/slider
        r["BrInputBg"]       = Rgb(26, 26, 48);        // fondo de inputs y campos
        r["BrVuBarBg"]       = Rgb(24, 24, 46);        // fondo de medidores VU
        r["BrBtnIconHover"]  = Rgb(42, 42, 74);        // hover de botón icono

        // Converters.
        r["BoolToVis"]    = new System.Windows.Controls.BooleanToVisibilityConverter();
        r["InvBoolToVis"] = new InverseBoolToVisibilityConverter();
        r["NullToVis"]    = new NullToVisibilityConverter();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cada paso de cierre va en su propio try: si RtmpStreamService.Dispose() lanza,
        // sin esto el resto del shutdown (joins, Save, Close) se salteaba y Serilog no se cerraba.
        TryStep(() => RtmpStreamService.Instance.Dispose(), "RtmpStreamService.Dispose");
        TryStep(() => LocalRecordingService.Instance.Dispose(), "LocalRecordingService.Dispose");
        TryStep(() => RadioRelayService.Instance.Dispose(), "RadioRelayService.Dispose");
        TryStep(() => AuxPlayerService.Instance.Player.Dispose(), "AuxPlayerService.Dispose");
        TryStep(() => RadioEngineService.Instance.Dispose(), "RadioEngineService.Dispose");
        TryStep(() => TvGraphicsService.Instance.StopWebcam(), "TvGraphicsService.StopWebcam");
        TryStep(() => AppSettingsService.Instance.Save(), "AppSettingsService.Save");
        Log.Information("StreamBoss cerrado");
        // Flushed only after every shutdown step so that errors from those steps still reach the
        // log.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>Ejecuta un paso de cierre aislado: se loguea y se sigue con el próximo paso.</summary>
    private static void TryStep(System.Action step, string name)
    {
        try { step(); }
        catch (Exception ex) { Log.Error(ex, "OnExit: fallo en el paso de cierre {Step}", name); }
    }

    private void ScheduleOpenFile(string path)
    {
        // ContextIdle defers the load until the dispatcher has finished its higher-priority
        // startup work.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            // URLs starting with "http" pass even though they are not files. Anything else that is
            // missing is silently ignored.
            if (!System.IO.File.Exists(path) && !path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return;
            // Only the lower-cased extension decides the target. An unrecognised extension does
            // nothing.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (AudioExts.Contains(ext))
            {
                AppState.RequestDeckLoad("A", path);
                AppState.RequestNavigation("RadioDJ");
            }
            else if (VideoExts.Contains(ext) || ext == ".m3u8")
            {
                AppState.RequestNavigation("VideoPlayer");
                // The deck load is queued at ApplicationIdle, below the navigation, so the video
                // view is shown before the TV deck is asked to load.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    new System.Action(() => AppState.RequestDeckLoad("TV", path)));
            }
        }));
    }

    private static async Task ScanLibraryAsync(AppSettings cfg)
    {
        // Single-flight guard: only one library scan runs at a time. A manual scan from
        // MediaManagement overlapping this auto-scan would otherwise run the same
        // MediaScannerService concurrently.
        if (!AppState.TryBeginLibraryScan())
        {
            Log.Information("Auto-scan de biblioteca omitido: ya hay un escaneo en curso");
            return;
        }

        try
        {
            // Auto-scan runs off-window at startup, so it uses its own short-lived connection.
            var db = new DatabaseService("");
            var scanner = new MediaScannerService();

            scanner.SongFound  += song => db.UpsertSong(song);
            scanner.VideoFound += v    => db.UpsertVideo(v);

            // Folders that no longer exist are skipped. Distinct drops only exact duplicate
            // strings.
            IEnumerable<string> folders = cfg.MusicFolders.Concat(cfg.VideoFolders)
                .Where(f => Directory.Exists(f)).Distinct();

            foreach (var folder in folders)
                await scanner.ScanFolderAsync(folder);
        }
        catch (Exception ex) { Log.Warning(ex, "Auto-scan biblioteca falló"); }
        finally { AppState.EndLibraryScan(); }
    }

    private static void ConfigureLogging()
    {
        // With daily rolling, Serilog inserts the date between "streamboss-" and ".log".
        var logPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StreamBoss", "logs", "streamboss-.log");
        Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1 * 1024 * 1024 * 1024, // 1 GB cap per day-files
                retainedFileCountLimit: 7)
            .CreateLogger();
    }
}
