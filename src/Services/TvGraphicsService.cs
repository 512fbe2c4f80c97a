using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Captura de webcam para la vista previa.
/// FFmpeg abre <c>ffmpeg -f dshow -i video="NOMBRE" -f rawvideo</c> y lee
/// cuadros BGRA a 320×180 en un hilo en segundo plano. El último cuadro
/// capturado se difunde mediante <see cref="FrameAvailable"/> y, si hay un
/// pipe de salida abierto, se reenvía también por él.
/// <c>System.Diagnostics.Process</c> lanza ffmpeg.
/// </summary>
public sealed class TvGraphicsService
{
    public static readonly TvGraphicsService Instance = new();

    /// <summary>Resolución de la vista previa de la webcam.</summary>
    public const int PreviewWidth = 320, PreviewHeight = 180;

    /// <summary>
    /// 320 × 180 × 4 = 230,400 bytes per BGRA frame. A frame is emitted only once exactly this many
    /// bytes have been read.
    /// </summary>
    private const int FrameBytes = PreviewWidth * PreviewHeight * 4;

    public bool WebcamOn { get; private set; }

    /// <summary>
    /// Cuadro BGRA (320×180) recién capturado de la webcam.
    /// </summary>
    public event Action<byte[]>? FrameAvailable;
    public event Action? StateChanged;
    public string? LastError { get; private set; }

    private Process? _previewProcess;
    private NamedPipeServerStream? _pushPipe;
    private CancellationTokenSource? _pushCts;
    private SemaphoreSlim? _pushFrameSignal;
    private byte[]? _pushLatestFrame;

    private TvGraphicsService()
    {
    }

    public bool StartWebcam(string deviceName)
    {
        // Stopping first keeps at most one ffmpeg process alive. It also makes the previous read
        // loop exit, because its process is no longer current.
        StopWebcam();
        LastError = null;
        if (string.IsNullOrWhiteSpace(deviceName)) return false;
        try
        {
            var ffmpeg = RtmpStreamService.FindFfmpeg();
            if (ffmpeg == null) { LastError = "FFmpeg no encontrado."; StateChanged?.Invoke(); return false; }

            // -f dshow: dispositivo de vídeo de DirectShow.
            // -pix_fmt bgra -f rawvideo: cuadros sin comprimir por stdout.
            var safeDeviceName = deviceName.Replace("\"", "\\\"");
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = $"-f dshow -i video=\"{safeDeviceName}\" " +
                            $"-vf scale={PreviewWidth}:{PreviewHeight},fps=15 " +
                            $"-pix_fmt bgra -f rawvideo -an pipe:1",
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            };
            var proc = Process.Start(psi);
            if (proc == null) { LastError = "No se pudo iniciar ffmpeg."; StateChanged?.Invoke(); return false; }
            _previewProcess = proc;
            WebcamOn = true;
            // Hilo de fondo: lee cuadros del stdout de ffmpeg mientras esté en ejecución.
            _ = Task.Run(() => ReadFramesLoop(proc));
            // Sumidero de stderr para que el buffer del pipe no se llene.
            _ = Task.Run(() => DrainStderr(proc));
        }
        catch (Exception ex) { LastError = ex.Message; WebcamOn = false; _previewProcess = null; }
        StateChanged?.Invoke();
        return WebcamOn;
    }

    public void StopWebcam()
    {
        WebcamOn = false;
        ClosePushPipe();
        // The field is cleared before the kill. The read loop then sees a different process and
        // leaves cleanup in its finally block to this method.
        var proc = _previewProcess; _previewProcess = null;
        if (proc != null)
        {
            try { proc.Kill(entireProcessTree: true); proc.WaitForExit(2000); }
            catch (Exception ex) { Log.Warning(ex, "TvGraphicsService: fallo deteniendo el proceso ffmpeg de la webcam"); }
            try { proc.Dispose(); } catch { }
        }
        StateChanged?.Invoke();
    }

    /// <summary>Notifica a los observadores que la configuración de la webcam cambió sin reiniciar la captura.</summary>
    public void NotifyConfigChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Abre un pipe con nombre de salida por el que se reenvía el cuadro más reciente
    /// a quien se conecte. Como máximo hay un cuadro pendiente: si llega uno nuevo antes de
    /// escribirse el anterior, lo sustituye.
    /// Devuelve la ruta completa del pipe, o null si no hay webcam activa o no se pudo crear.
    /// Cierra antes el pipe que estuviera abierto.
    /// </summary>
    public string? OpenPushPipe()
    {
        if (!WebcamOn) return null;
        ClosePushPipe();
        // The random 8-character suffix gives each open a new pipe name, so it cannot collide with
        // a previous instance.
        var nombre = "streamboss_webcam_push_" + Guid.NewGuid().ToString("N")[..8];
        NamedPipeServerStream pipe;
        try
        {
            pipe = new NamedPipeServerStream(
                nombre,
                PipeDirection.Out,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }
        catch { return null; }
        _pushPipe = pipe;
        _pushLatestFrame = null;
        // The maximum count is 1, so several frames arriving before the writer wakes collapse into
        // one signal. An extra Release throws, and that exception is caught where the frame is
        // published.
        _pushFrameSignal = new SemaphoreSlim(0, 1);
        // The token source is captured locally, so the continuation checks this pipe's
        // cancellation and not one from a later open.
        var cts = _pushCts = new CancellationTokenSource();
        _ = pipe.WaitForConnectionAsync(cts.Token).ContinueWith(t =>
        {
            // If the pipe is closed before a client connects, the wait ends cancelled and no
            // writer is started.
            if (!t.IsCompletedSuccessfully || cts.IsCancellationRequested) return;
            _ = PushWriterLoopAsync(pipe, cts.Token);
        }, TaskScheduler.Default);
        return @"\\.\pipe\" + nombre;
    }

    /// <summary>
    /// Cierra el pipe de salida de la webcam si estaba abierto.
    /// </summary>
    public void ClosePushPipe()
    {
        _pushCts?.Cancel(); _pushCts = null;
        try { _pushPipe?.Dispose(); } catch { }
        _pushPipe = null; _pushFrameSignal = null; _pushLatestFrame = null;
    }

    private async Task PushWriterLoopAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                await _pushFrameSignal!.WaitAsync(ct);
                // This pairs with the Volatile.Write in the read loop, so the writer sees the
                // whole new array.
                var frame = Volatile.Read(ref _pushLatestFrame);
                // The frame can be null once ClosePushPipe has cleared it. The loop then waits for
                // the next signal.
                if (frame == null) continue;
                await pipe.WriteAsync(frame, 0, frame.Length, ct);
            }
        }
        catch { /* cliente se fue */ }
    }

    private void ReadFramesLoop(Process proc)
    {
        var buf = new byte[FrameBytes];
        Stream stdout;
        try { stdout = proc.StandardOutput.BaseStream; }
        catch { return; }
        try
        {
            while (_previewProcess == proc)
            {
                // Lee hasta completar el cuadro; una lectura vacía es el final del flujo.
                int leidos = 0;
                while (leidos < FrameBytes)
                {
                    int n = stdout.Read(buf, leidos, FrameBytes - leidos);
                    // Zero bytes means ffmpeg closed stdout. A partial frame is discarded.
                    if (n <= 0) return;
                    leidos += n;
                }
                if (_previewProcess != proc) return;
                // buf is reused for the next frame, so subscribers and the push pipe each get
                // their own array.
                var copy = new byte[FrameBytes];
                Buffer.BlockCopy(buf, 0, copy, 0, FrameBytes);
                FrameAvailable?.Invoke(copy);
                // Si hay pipe de salida, el cuadro más reciente sustituye al pendiente.
                if (_pushFrameSignal != null)
                {
                    Volatile.Write(ref _pushLatestFrame, copy);
                    try { _pushFrameSignal.Release(); } catch { }
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Cleanup happens only when the process ended on its own. If StopWebcam or StartWebcam
            // replaced it, they already reset the state.
            if (_previewProcess == proc)
            {
                // El proceso terminó por sí solo: se deja el estado como detenido.
                WebcamOn = false; _previewProcess = null;
                ClosePushPipe();
                StateChanged?.Invoke();
            }
        }
    }

    private static void DrainStderr(Process proc)
    {
        try
        {
            // Disposing the reader closes stderr when the process ends or reading fails.
            using var reader = proc.StandardError;
            while (!reader.EndOfStream) reader.ReadLine();
        }
        catch { }
    }

    /// <summary>
    /// Enumera dispositivos de vídeo de DirectShow con:
    /// <c>ffmpeg -hide_banner -list_devices true -f dshow -i dummy</c>.
    /// </summary>
    public static List<string> GetWebcamDevices()
    {
        var devices = new List<string>();
        try
        {
            var ffmpeg = RtmpStreamService.FindFfmpeg();
            if (ffmpeg == null) return devices;
            var psi = new ProcessStartInfo
            {
                FileName               = ffmpeg,
                Arguments              = "-hide_banner -list_devices true -f dshow -i dummy",
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return devices;

            // Drenar stderr de forma asíncrona antes de WaitForExit: de lo contrario el proceso
            // puede bloquearse escribiendo, el tiempo de espera se agota y se regresa vacía.
            var sb = new System.Text.StringBuilder();
            // Handlers run on pool threads while the output is read here, so both sides lock on
            // sb.
            proc.ErrorDataReceived += (_, e) => { if (e.Data is { } d) lock (sb) sb.AppendLine(d); };
            proc.BeginErrorReadLine();
            // A hung ffmpeg is killed after 4 seconds; the devices parsed so far are still
            // returned.
            if (!proc.WaitForExit(4000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
            }
            // This is a short extra wait after a possible kill, so the process can finish exiting
            // before the output is read.
            try { proc.WaitForExit(500); } catch { }
            string output;
            lock (sb) output = sb.ToString();

            // Formato:
            //   [dshow @ ...] "NOMBRE" (video)
            //   [dshow @ ...]   Alternative name "@device_pnp_..."  (omitir)
            bool inVideo = false;
            foreach (var line in output.Split('\n'))
            {
                var trimmed = line.Trim();
                // Versiones recientes: (video) directamente tras las comillas. Las antiguas
                // agrupan los dispositivos bajo cabeceras de sección.
                if (trimmed.Contains("(video)"))
                {
                    // The first quoted text on the line is the device name.
                    var m = System.Text.RegularExpressions.Regex.Match(trimmed, "\"([^\"]+)\"");
                    if (m.Success) devices.Add(m.Groups[1].Value);
                    continue;
                }
                if (trimmed.Contains("(audio)")) continue;
                if (trimmed.Contains("DirectShow video devices")) { inVideo = true;  continue; }
                if (trimmed.Contains("DirectShow audio devices")) { inVideo = false; continue; }
                // Older format: names follow the section header. The "Alternative name" lines also
                // contain quotes, so they are excluded.
                if (inVideo && !trimmed.Contains("Alternative name"))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(trimmed, "\"([^\"]+)\"");
                    if (m.Success) devices.Add(m.Groups[1].Value);
                }
            }
        }
        catch
        {
        }
        return devices;
    }
}
