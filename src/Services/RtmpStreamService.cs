using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using StreamBoss.Services;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Emite audio de la radio como RTMP usando FFmpeg externo.
///
/// Modo video:  -re -i "archivo.mp4" → YouTube/Twitch lo muestran tal cual.
/// Modo imagen: imagen PNG fija + PCM del bus master de la radio (siempre activo).
///
/// Instalar FFmpeg: winget install Gyan.FFmpeg  (recomendado)
///              o:  scoop install ffmpeg
/// Fuente: https://www.gyan.dev/ffmpeg/builds/
/// </summary>
public sealed class RtmpStreamService : IDisposable
{
    public static readonly RtmpStreamService Instance = new();

    public static readonly Dictionary<string, string> KnownBaseUrls = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yt"]        = "rtmp://a.rtmp.youtube.com/live2",
        ["twitch"]    = "rtmp://live.twitch.tv/app",
        ["fb"]        = "rtmps://live-api-s.facebook.com:443/rtmp",
        ["instagram"] = "rtmps://live-upload.instagram.com:443/rtmp",
    };

    private static string? _bgPath;
    private static string? _ffmpegPath;
    private static bool _ffmpegSearchFailed;

    /// <summary>
    /// Evento emitido cuando una plataforma cambia de estado
    /// (arrancó, se cayó). El ViewModel se suscribe para actualizar la UI.
    /// </summary>
    public static event Action<string, bool>? PlatformStatusChanged;

    /// <summary>Archivo de video actual. null = usa imagen de marca.</summary>
    public static string? CurrentVideoFile { get; private set; }

    private sealed class StreamState : IDisposable
    {
        public Process? Process;
        public CancellationTokenSource Cts = new();
        public string RtmpUrl = "";
        public string StreamKey = "";

        // Cola de PCM para escribir a FFmpeg desde un hilo dedicado (el handler del
        // engine es síncrono y stdin.Write nunca debe bloquearse en su hilo).
        private Channel<byte[]>? _pcmQueue;
        private Task? _writerTask;
        public Action<byte[], int>? PcmHandler;
        private int _disposed;

        public void StartPcmWriter(Stream stdin)
        {
            // The queue holds at most 4 buffers and drops the oldest one. If FFmpeg reads stdin
            // slower than audio arrives, old audio is lost instead of blocking the caller or
            // growing memory.
            _pcmQueue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
            });
            var queue = _pcmQueue;
            // An async lambda makes StartNew return Task<Task>. Unwrap lets _writerTask track the
            // whole loop, not just its first synchronous part.
            _writerTask = Task.Factory.StartNew(async () =>
            {
                try
                {
                    await foreach (var buf in queue.Reader.ReadAllAsync(Cts.Token))
                    {
                        // A failed write means FFmpeg closed stdin or exited, so the writer stops.
                        // Anything still queued is left until Dispose completes the channel.
                        try { stdin.Write(buf, 0, buf.Length); stdin.Flush(); }
                        catch { return; }
                    }
                }
                catch (OperationCanceledException) { }
            }, Cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        public void EnqueuePcm(byte[] data, int len)
        {
            if (len <= 0) return;
            // A buffer of exactly len bytes is queued as is, not copied. A longer buffer gets a
            // copy of its first len bytes.
            _pcmQueue?.Writer.TryWrite(len == data.Length ? data : data[..len]);
        }

        public void Dispose()
        {
            // Dispose runs once only, even when the failure path of StartAsync and StopProcessOnly
            // both reach the same state.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Cancel comes before the kill. The exit watcher then sees a requested stop and does
            // not schedule a reconnect.
            Cts.Cancel();
            _pcmQueue?.Writer.TryComplete();
            if (PcmHandler is not null) RadioEngineService.Instance.MasterPcmAvailable -= PcmHandler;
            try { Process?.Kill(entireProcessTree: true); } catch { }
            try { Process?.WaitForExit(2000); } catch { }
            Process?.Dispose();
            Cts.Dispose();
        }
    }

    /// <summary>
    /// Platform names compare case-insensitively, so "YT" and "yt" share one stream and one
    /// reconnect entry.
    /// </summary>
    private readonly Dictionary<string, StreamState> _streams = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CancellationTokenSource> _reconnectCts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    private RtmpStreamService() { }

    // ── API pública ──────────────────────────────────────────────────────

    public bool IsStreaming(string platform) { lock (_lock) return _streams.ContainsKey(platform); }
    public int  ActiveCount                  { get { lock (_lock) return _streams.Count; } }

    /// <summary>
    /// Busca FFmpeg en orden:
    ///   1. En el directorio de la aplicación (bundled)
    ///   2. En PATH
    ///   3. En los paquetes de WinGet
    ///   4. Ubicaciones de instalación conocidas
    /// Retorna null si no se encuentra.
    /// </summary>
    public static string? FindFfmpeg()
    {
        // Ya encontrado antes
        if (_ffmpegPath is not null) return _ffmpegPath;
        // No reintentar si ya falló en esta sesión
        if (_ffmpegSearchFailed) return null;

        var appDir = AppDomain.CurrentDomain.BaseDirectory;

        // 1) Bundled con la app
        foreach (var rel in new[] { @"ffmpeg\ffmpeg.exe", @"ffmpeg\bin\ffmpeg.exe", @"ffmpeg.exe" })
        {
            var p = Path.Combine(appDir, rel);
            if (File.Exists(p)) { Log.Information("FFmpeg bundled: {P}", p); return _ffmpegPath = p; }
        }

        // 2) En PATH (usuario o sistema)
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "where", Arguments = "ffmpeg",
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            // Output is read after waiting up to 3 s, and only its first line is used, which is
            // the first match on PATH.
            proc?.WaitForExit(3000);
            var line = proc?.StandardOutput.ReadLine()?.Trim();
            if (!string.IsNullOrEmpty(line) && File.Exists(line))
            { Log.Information("FFmpeg en PATH: {P}", line); return _ffmpegPath = line; }
        }
        catch { }

        // 3) Paquetes de WinGet
        var wingetLinks = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"Microsoft\WinGet\Packages");
        if (Directory.Exists(wingetLinks))
        {
            try
            {
                // Buscar ffmpeg.exe en subdirectorios de WinGet
                var found = Directory.GetFiles(wingetLinks, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (found is not null) { Log.Information("FFmpeg WinGet: {P}", found); return _ffmpegPath = found; }
            }
            catch { }
        }

        // 4) Ubicaciones habituales
        var commonPaths = new[]
        {
            @"C:\Program Files\ffmpeg\bin\ffmpeg.exe",
            @"C:\Program Files (x86)\ffmpeg\bin\ffmpeg.exe",
            @"C:\ffmpeg\bin\ffmpeg.exe",
            @"C:\ffmpeg\ffmpeg.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"ffmpeg\bin\ffmpeg.exe"),
        };
        foreach (var p in commonPaths)
            if (File.Exists(p)) { Log.Information("FFmpeg: {P}", p); return _ffmpegPath = p; }

        Log.Warning("FFmpeg no encontrado");
        // The negative result holds for the rest of the process. FFmpeg installed later is found
        // only after a restart, as the error text says.
        _ffmpegSearchFailed = true;
        return null;
    }

    /// <summary>
    /// Cambia el archivo de video en uso y reinicia los streams activos.
    /// Pasar null o ruta vacía → vuelve a modo imagen de marca.
    /// Si <paramref name="startPosition"/> se indica y el video existe, los streams
    /// arrancan desde esa posición (para continuar donde iba el audio del videoclip).
    /// </summary>
    public async Task SetCurrentVideoAsync(string? videoPath, TimeSpan? startPosition = null)
    {
        var newPath = string.IsNullOrWhiteSpace(videoPath) ? null : videoPath;
        // The same path, including null to null, leaves running streams untouched.
        if (CurrentVideoFile == newPath) return;

        CurrentVideoFile = newPath;

        // Fotografiar los streams activos bajo lock
        List<(string platform, string url, string key)> active;
        // The snapshot lets StopAsync and StartAsync, which take _lock themselves, run outside it.
        lock (_lock)
            active = _streams.Select(kv => (kv.Key, kv.Value.RtmpUrl, kv.Value.StreamKey)).ToList();

        if (active.Count == 0)
        {
            Log.Information("RTMP: fuente de video → '{V}' (sin streams activos)", newPath ?? "imagen de marca");
            return;
        }

        Log.Information("RTMP: fuente de video → '{V}', reiniciando {N} stream(s)", newPath ?? "imagen de marca", active.Count);
        await Task.WhenAll(active.Select(async a =>
        {
            await StopAsync(a.platform);
            // This adds 300 ms to the 200 ms already waited in StopProcessOnly before reconnecting
            // with the same key.
            await Task.Delay(300);
            // Every platform restarts from the same startPosition, so they resume at the same
            // point of the video.
            var (ok, err) = await StartAsync(a.platform, a.url, a.key, startPosition);
            if (!ok) Log.Warning("RTMP [{P}] reinicio falló: {E}", a.platform, err);
        }));
    }

    /// <returns>(success, errorMessage)</returns>
    public async Task<(bool Ok, string? Error)> StartAsync(string platform, string rtmpUrl, string streamKey,
                                                            TimeSpan? startPosition = null,
                                                            bool isReconnectAttempt = false)
    {
        if (string.IsNullOrWhiteSpace(rtmpUrl)) return (false, "URL RTMP vacía.");

        // Un Start() manual (o cambio de video) cancela reconexiones pendientes: se toma el control.
        // Las reconexiones automáticas no limpian su propia CTS (se la está usando para dormir).
        if (!isReconnectAttempt)
            CancelReconnect(platform);

        // A video path that no longer exists falls back to image mode instead of failing.
        bool useVideoFile = !string.IsNullOrWhiteSpace(CurrentVideoFile) && File.Exists(CurrentVideoFile);

        string bgPath = "";
        if (!useVideoFile)
        {
            try { bgPath = GetOrCreateBackground(); }
            catch (Exception ex) { return (false, "Error generando imagen de fondo:\n" + ex.Message); }
        }

        await Task.Yield();

        var ffmpeg = FindFfmpeg();
        if (ffmpeg is null)
            return (false, "FFmpeg no encontrado en el sistema.\n\nInstálalo con PowerShell (Administrador):\n  winget install Gyan.FFmpeg\n\nLuego cierra y vuelve a abrir StreamBoss.");

        // Detener el FFmpeg anterior antes de arrancar el nuevo
        await StopProcessOnly(platform);

        // Double quotes are removed because the URL is wrapped in quotes inside the argument
        // string.
        var url         = BuildUrl(rtmpUrl, streamKey).Replace("\"", "");
        var state       = new StreamState { RtmpUrl = rtmpUrl, StreamKey = streamKey };
        bool usePcmPipe = false;    // true = imagen + audio PCM del master

        string args;
        if (useVideoFile)
        {
            // Continúa desde la posición actual del videoclip de audio para que el
            // stream recupere lo que se perdió en la caída.
            string backfill = startPosition is { TotalSeconds: > 5 } pos
                ? $"-ss {(int)pos.TotalSeconds} "
                : "";

            args = $"-re {backfill}" +
                   $"-i \"{CurrentVideoFile}\" " +
                   "-c:v libx264 -preset veryfast -tune zerolatency -b:v 2000k -maxrate 2500k -bufsize 3000k " +
                   "-g 50 -keyint_min 25 -c:a aac -b:a 128k -ar 44100 -ac 2 " +
                   "-f flv \"" + url + "\"";
            Log.Information("RTMP [{P}] MODO VIDEO: {F} → {U}", platform, CurrentVideoFile, RedactedUrl(rtmpUrl, streamKey));
        }
        else
        {
            usePcmPipe = true;
            // Input 0 is the PNG looped at 25 fps. Input 1 reads stdin as raw 32-bit little-endian
            // float stereo at 44.1 kHz, so the PCM written there must be in that format. With -g
            // 50 at 25 fps, there is a keyframe every 2 s.
            args = "-re -framerate 25 -loop 1 -i \"" + bgPath + "\" " +
                   "-f f32le -ar 44100 -ac 2 -i pipe:0 " +
                   "-c:v libx264 -preset veryfast -tune stillimage -b:v 500k -maxrate 800k -bufsize 1200k " +
                   "-g 50 -keyint_min 25 -c:a aac -b:a 128k -ar 44100 -ac 2 " +
                   "-f flv \"" + url + "\"";
            Log.Information("RTMP [{P}] MODO IMAGEN: audio del bus master de la radio", platform);
        }

        Process? proc;
        try
        {
            proc = Process.Start(new ProcessStartInfo
            {
                FileName = ffmpeg, Arguments = args,
                RedirectStandardError = true,   // FFmpeg logs to stderr
                RedirectStandardInput = usePcmPipe,
                UseShellExecute = false, CreateNoWindow = true,
            });
            if (proc is null) throw new Exception("Process.Start devolvió null");
        }
        catch (Exception ex) { return (false, "Error iniciando FFmpeg:\n" + ex.Message); }

        state.Process = proc;

        if (usePcmPipe)
        {
            state.StartPcmWriter(proc.StandardInput.BaseStream);
            Action<byte[], int> handler = state.EnqueuePcm;
            state.PcmHandler = handler;
            RadioEngineService.Instance.MasterPcmAvailable += handler;
        }

        // The state is registered before confirmation, so a stop can kill a process that is still
        // connecting.
        lock (_lock) _streams[platform] = state;

        // Esperar a que FFmpeg confirme conexión (o termine con error)
        var tcs = new TaskCompletionSource<(bool, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sbErr = new System.Text.StringBuilder();
        bool confirmed = false;

        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            Log.Debug("RTMP [{P}] ffmpeg: {D}", platform, RedactSecret(e.Data, streamKey));
            sbErr.AppendLine(RedactSecret(e.Data, streamKey));
            // FFmpeg imprime "frame=" ~1s después de conectar exitosamente
            if (!confirmed && e.Data.Contains("frame=") && e.Data.Contains("fps="))
            {
                confirmed = true;
                Log.Information("RTMP [{P}] ▶ Streaming activo → {U}", platform, RedactedUrl(rtmpUrl, streamKey));
                PlatformStatusChanged?.Invoke(platform, true);
                tcs.TrySetResult((true, null));
            }
        };
        proc.BeginErrorReadLine();

        _ = Task.Run(async () =>
        {
            int exitCode = -1;
            try { await proc.WaitForExitAsync(); exitCode = proc.ExitCode; } catch { }
            Log.Warning("RTMP [{P}] FFmpeg salió (código {C})", platform, exitCode);
            // ¿La caída fue una desconexión inesperada (no un Stop manual)?
            bool wasStopped = state.Cts.IsCancellationRequested;
            bool wasConfirmed = confirmed;

            // The entry is removed only if it is still this state, since a newer FFmpeg for the
            // same platform may already be registered.
            lock (_lock)
                if (_streams.TryGetValue(platform, out var s) && s == state)
                    _streams.Remove(platform);

            // Notificar a la UI para actualizar el estado visual de la tarjeta
            PlatformStatusChanged?.Invoke(platform, false);

            // Tomar solo los últimos 800 caracteres del buffer
            var lastLines = sbErr.Length > 800
                ? sbErr.ToString()[^800..]
                : sbErr.ToString();

            // If the process exits before confirmation, this message becomes StartAsync's result.
            // After a confirmation, TrySetResult does nothing.
            tcs.TrySetResult((false,
                "FFmpeg terminó inesperadamente.\n\nVerifica:\n" +
                "• El stream key sea correcto y el directo esté activo\n" +
                "• Tu conexión a internet sea estable (sin VPN/proxy)\n" +
                "• El puerto no esté bloqueado por el firewall\n\n" +
                "Detalle:\n" + lastLines));

            // Auto-reconexión: la caída terminó una transmisión confirmada y no fue Stop manual
            if (!wasStopped && wasConfirmed)
                ScheduleReconnect(platform, rtmpUrl, streamKey);
        });

        // If FFmpeg prints no "frame=" line within 20 s and has not exited, the start is reported
        // as a success.
        await Task.WhenAny(tcs.Task, Task.Delay(20_000));
        if (!tcs.Task.IsCompleted)   // FFmpeg no confirmó a tiempo; asumimos OK
        {
            // Marking it confirmed lets a later crash of this process trigger auto-reconnect.
            confirmed = true;  // marcar como confirmado para el watcher
            PlatformStatusChanged?.Invoke(platform, true);
            tcs.TrySetResult((true, null));
        }

        var result = await tcs.Task;

        // On failure the process has already exited. Dispose still unsubscribes the PCM handler
        // and releases the process.
        if (!result.Item1)
        {
            // Fallo en inicio = limpiar el state
            lock (_lock)
                if (_streams.TryGetValue(platform, out var s) && s == state)
                    _streams.Remove(platform);
            state.Dispose();
        }

        return result;
    }

    public async Task StopAsync(string platform)
    {
        // Pending reconnects are cancelled first, so a waiting loop cannot bring the stream back
        // after a manual stop.
        CancelReconnect(platform);
        await StopProcessOnly(platform);
    }

    /// <summary>
    /// Detiene el FFmpeg de <paramref name="platform"/> sin cancelar las reconexiones pendientes.
    /// </summary>
    private async Task StopProcessOnly(string platform)
    {
        StreamState state;
        lock (_lock)
        {
            if (!_streams.TryGetValue(platform, out var s)) return;
            _streams.Remove(platform);
            state = s;
        }

        state.Dispose();
        PlatformStatusChanged?.Invoke(platform, false);
        // Un breve tiempo antes de que el siguiente FFmpeg arranque.
        await Task.Delay(200).ConfigureAwait(false);
    }

    private void CancelReconnect(string platform)
    {
        lock (_lock)
        {
            if (_reconnectCts.TryGetValue(platform, out var cts))
            {
                cts.Cancel();
                _reconnectCts.Remove(platform);
            }
        }
    }

    private void ScheduleReconnect(string platform, string rtmpUrl, string streamKey)
    {
        var cts = new CancellationTokenSource();
        lock (_lock) _reconnectCts[platform] = cts;
        Log.Warning("RTMP [{P}] se cayó solo — se reconectará automáticamente", platform);
        _ = AutoReconnectLoopAsync(platform, rtmpUrl, streamKey, cts);
    }

    private async Task AutoReconnectLoopAsync(string platform, string rtmpUrl, string streamKey,
                                               CancellationTokenSource cts)
    {
        var ct = cts.Token;
        // Delays: 15s → 30s → 60s → 120s → 120s → ...
        int[] delaysSec = { 15, 30, 60, 120 };
        int attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            // Attempts 0–3 wait 15, 30, 60 and 120 s. The index then stays at 3, so every later
            // wait is 120 s.
            int delaySec = delaysSec[Math.Min(attempt, delaysSec.Length - 1)];
            Log.Information("RTMP [{P}] próximo intento de reconexión en {Delay}s", platform, delaySec);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
            }
            catch (OperationCanceledException) { break; }

            attempt++;
            if (ct.IsCancellationRequested) return;

            // isReconnectAttempt keeps StartAsync from cancelling the CTS this loop is running
            // under.
            var (ok, err) = await StartAsync(platform, rtmpUrl, streamKey, isReconnectAttempt: true);
            if (ok)
            {
                Log.Information("RTMP [{P}] reconexión automática exitosa tras {Attempt} intento(s)", platform, attempt);
                // The entry is removed only while it still holds this loop's CTS, since a newer
                // reconnect loop may have replaced it.
                lock (_lock)
                    if (_reconnectCts.TryGetValue(platform, out var cur) && cur == cts)
                        _reconnectCts.Remove(platform);
                return;
            }

            Log.Warning("RTMP [{P}] intento de reconexión falló: {E}", platform, err);
        }
    }

    public async Task StopAllAsync()
    {
        string[] keys; lock (_lock) keys = _streams.Keys.ToArray();
        await Task.WhenAll(keys.Select(StopAsync));
    }

    // ── Construcción del comando FFmpeg ──────────────────────────────────

    private static string BuildUrl(string rtmpUrl, string streamKey)
    {
        rtmpUrl = rtmpUrl.Trim().TrimEnd('/');
        streamKey = streamKey.Trim();

        // A key that is already a full rtmp or rtmps URL becomes the whole target, and rtmpUrl is
        // ignored.
        if (streamKey.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ||
            streamKey.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase))
            return streamKey;

        return string.IsNullOrWhiteSpace(streamKey) ? rtmpUrl : $"{rtmpUrl}/{streamKey}";
    }

    /// <summary>
    /// Versión de la URL para mostrar en Log/Debug. La clave siempre va como ***.
    /// "rtmp://a.rtmp.youtube.com/live2 + abcd" → "rtmp://a.rtmp.youtube.com/live2/***"
    /// </summary>
    private static string RedactedUrl(string rtmpUrl, string streamKey)
    {
        if (string.IsNullOrWhiteSpace(streamKey))
            return rtmpUrl.Trim().TrimEnd('/');

        if (streamKey.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ||
            streamKey.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase))
        {
            // Clave ya contiene la URL completa; extraer solo scheme+host
            try
            {
                var uri = new Uri(streamKey.Trim());
                return $"{uri.Scheme}://{uri.Host}/***";
            }
            catch { return "***"; }
        }

        return $"{rtmpUrl.Trim().TrimEnd('/')}/***";
    }

    /// <summary>Ofusca un texto de log reemplazando ocurrencias del secreto por ***.</summary>
    private static string RedactSecret(string text, string secret)
    {
        if (string.IsNullOrWhiteSpace(secret)) return text;
        // Every occurrence of the trimmed key in an FFmpeg stderr line is replaced before it is
        // logged or kept for the error message.
        return text.Replace(secret.Trim(), "***");
    }

    // ── Imagen de marca (PNG fijo) ───────────────────────────────────────

    private static string GetOrCreateBackground()
    {
        // The PNG is built once per process in the temp folder and rebuilt only if the file is
        // gone.
        if (_bgPath is not null && File.Exists(_bgPath)) return _bgPath;

        _bgPath = Path.Combine(Path.GetTempPath(), "streamboss_live_bg.png");

        static SolidColorBrush Br(byte r, byte g, byte b) => new(System.Windows.Media.Color.FromRgb(r, g, b));
        static SolidColorBrush BrA(byte a, byte r, byte g, byte b) => new(System.Windows.Media.Color.FromArgb(a, r, g, b));
        static System.Windows.Point Pt(double x, double y) => new(x, y);
        static System.Windows.Media.FormattedText Ft(string txt, double sz, SolidColorBrush brush, System.Windows.FontWeight w)
        {
            var tf = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                FontStyles.Normal, w, FontStretches.Normal);
            return new System.Windows.Media.FormattedText(txt, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight, tf, sz, brush, 96);
        }

        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var bg = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = Pt(0, 0), EndPoint = Pt(1, 1),
                GradientStops = new(new[]
                {
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(13, 13, 26),  0),
                    new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(18, 6, 40), 1),
                })
            };
            // 1280x720 at 96 DPI matches the bitmap below, so one drawing unit is one pixel.
            dc.DrawRectangle(bg, null, new System.Windows.Rect(0, 0, 1280, 720));

            dc.DrawEllipse(BrA(18, 124, 58, 237), null, Pt(640, 360), 360, 360);

            var live = Ft("● EN VIVO", 26, Br(239, 68, 68), System.Windows.FontWeights.SemiBold);
            var name = Ft("StreamBoss Radio", 72, Br(232, 232, 248), System.Windows.FontWeights.Bold);
            var sub  = Ft("radiosite.example", 30, Br(124, 58, 237), System.Windows.FontWeights.Normal);

            // Each line is centred on x = 640 by subtracting half its measured width.
            dc.DrawText(live, Pt(640 - live.Width / 2, 260));
            dc.DrawText(name, Pt(640 - name.Width / 2, 306));
            dc.DrawText(sub,  Pt(640 - sub.Width / 2, 402));
        }

        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1280, 720, 96, 96,
                      System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(visual);

        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var out_ = File.Create(_bgPath);
        enc.Save(out_);

        Serilog.Log.Information("RTMP: fondo PNG → {P}", _bgPath);
        return _bgPath;
    }

    public void Dispose() => StopAllAsync();
}
