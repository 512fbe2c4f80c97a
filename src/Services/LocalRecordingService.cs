/*
 * Records the master mix to an MP3 file on disk, either on demand through Start and Stop or
 * automatically when the on-air state changes, as reported through AppState.StatsRefreshed. Start
 * opens the file and a LAME encoder. It then subscribes a handler to RadioEngineService's
 * MasterPcmAvailable event that puts each buffer into a small bounded channel, while a background
 * task drains the channel into the encoder, so the event handler only enqueues and never writes to
 * disk itself. Stop unsubscribes, ends the drain task and closes the encoder and then the file.
 * Folder, bitrate and the auto-record flag persist as JSON in the user's application-data folder.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Lame;
using NAudio.Wave;

namespace StreamBoss.Services;

/// <summary>
/// SB Record Local — graba en local la señal que suena por los altavoces (el mezclador
/// maestro: voces, clips mezclados, jingles… con sus efectos y silencios, sin tocar los
/// playouts) a un archivo MP3. El PCM llega desde el evento del maestro en formato float
/// estéreo a 44.1 kHz.
/// Panel SB Record Local.
/// </summary>
public sealed class LocalRecordingService : IDisposable
{
    /// <summary>
    /// Raised synchronously on whichever thread ran Start or Stop; for auto-recording, that is the
    /// thread raising StatsRefreshed.
    /// </summary>
    public event Action? RecordingStateChanged;

    public bool IsRecording { get; private set; }
    public bool AutoRecordOnAir { get; set; }
    public string RecordingFolder { get; set; } = DefaultFolder();
    public int RecordingBitrate { get; set; } = 192;
    public string? CurrentFilePath { get; private set; }

    /// <summary>
    /// Kept so Stop can unsubscribe the same delegate instance that Start attached.
    /// </summary>
    private Action<byte[], int>? _pcmHandler;
    private Channel<byte[]>? _queue;
    private CancellationTokenSource? _cts;
    private Task? _writerTask;
    private LameMP3FileWriter? _writer;
    private FileStream? _fileStream;

    private LocalRecordingService()
    {
        Load();
        AppState.StatsRefreshed += OnStatsRefreshed;
    }

    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "StreamBoss", "Grabaciones");

    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamBoss", "recording_settings.json");

    // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
    public static readonly LocalRecordingService Instance = new();

    /// <summary>
    /// Last on-air value seen; OnStatsRefreshed acts only when it changes, so repeated refreshes in
    /// the same state do nothing.
    /// </summary>
    private bool _lastOnAir;

    private void OnStatsRefreshed()
    {
        var isOnAir = AppState.IsOnAir;
        if (isOnAir == _lastOnAir) return;
        // Updated before the AutoRecordOnAir check, so turning auto-record on while already on air
        // only takes effect at the next off-to-on change.
        _lastOnAir = isOnAir;
        if (!AutoRecordOnAir) return;

        if (isOnAir)
        {
            if (IsRecording) return;
            // The timestamp has one-second resolution, giving Transmision_yyyyMMdd_HHmmss.mp3
            // inside RecordingFolder; Start creates the folder if it is missing.
            var path = Path.Combine(RecordingFolder,
                $"Transmision_{DateTime.Now:yyyyMMdd_HHmmss}.mp3");
            if (Start(path, RecordingBitrate))
                Serilog.Log.Information("LocalRecordingService: grabación automática iniciada al salir al aire ({Path})", path);
            else
                Serilog.Log.Warning("LocalRecordingService: no se pudo iniciar la grabación automática al salir al aire");
        }
        else
        {
            // This also stops a recording that was started by hand, as long as auto-record is on.
            if (IsRecording)
            {
                Serilog.Log.Information("LocalRecordingService: transmisión finalizada — grabación automática detenida y guardada");
                Stop();
            }
        }
    }

    public bool Start(string filePath, int bitrateKbps = 192)
    {
        if (IsRecording) return false;
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so the current directory is used.
            Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? "." : dir);
            _fileStream = File.Create(filePath);
            const int rate = 44100, channels = 2;
            // The encoder reads incoming bytes with this format, which has to match the float
            // stereo 44.1 kHz PCM raised by the master mixer.
            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
            _writer = new LameMP3FileWriter(_fileStream, waveFormat, bitrateKbps, null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "LocalRecordingService: no se pudo crear {Path}", filePath);
            // Only the stream is closed here; the file already created stays on disk.
            try { _fileStream?.Dispose(); } catch { }
            _fileStream = null;
            return false;
        }

        _cts = new CancellationTokenSource();
        // Holds at most 8 buffers; when the writer falls behind, the oldest pending buffer is
        // discarded, so the producer never blocks and memory does not grow.
        var queue = _queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // Captured locally so the drain task keeps its own reference to this encoder after Stop
        // clears the field.
        var writer = _writer;
        var ct = _cts.Token;

        // StartNew with an async lambda returns a Task<Task>; Unwrap yields the inner task, so
        // Stop's Wait covers the whole drain loop and not just its first synchronous step.
        _writerTask = Task.Factory.StartNew(async () =>
        {
            try
            {
                await foreach (var bytes in queue.Reader.ReadAllAsync(ct))
                {
                    try { writer!.Write(bytes, 0, bytes.Length); }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "LocalRecordingService: fallo escribiendo, deteniendo grabación");
                        // After a write error the loop ends; the channel keeps accepting buffers,
                        // dropping the oldest, until Stop is called.
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

        // When the event reports fewer bytes than the array holds, the first len bytes are copied
        // into a new array; a full buffer is enqueued as is.
        _pcmHandler = (data, len) =>
            queue.Writer.TryWrite(len == data.Length ? data : data[..len]);
        RadioEngineService.Instance.MasterPcmAvailable += _pcmHandler;

        CurrentFilePath = filePath;
        IsRecording = true;
        RecordingStateChanged?.Invoke();
        return true;
    }

    public void Stop()
    {
        if (!IsRecording) return;
        if (_pcmHandler != null)
            RadioEngineService.Instance.MasterPcmAvailable -= _pcmHandler;
        // Cancelling before completing the channel makes ReadAllAsync end with
        // OperationCanceledException, so buffers still queued may be left unwritten.
        _cts?.Cancel();
        _queue?.Writer.TryComplete();
        // Bounded to 2 seconds so Stop cannot hang; the encoder is disposed afterwards either way.
        try { _writerTask?.Wait(2000); } catch { }
        // The encoder is disposed before the stream so it can flush its last MP3 frames into the
        // still-open file.
        try { _writer?.Dispose(); } catch { }
        try { _fileStream?.Dispose(); } catch { }
        _writer = null; _fileStream = null; _cts = null;
        IsRecording = false; CurrentFilePath = null;
        RecordingStateChanged?.Invoke();
    }

    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            File.WriteAllText(SavePath, JsonSerializer.Serialize(new SettingsData
            {
                AutoRecordOnAir  = AutoRecordOnAir,
                RecordingFolder  = RecordingFolder,
                RecordingBitrate = RecordingBitrate
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "LocalRecordingService: no se pudo guardar {Path}", SavePath);
        }
    }

    private void Load()
    {
        if (!File.Exists(SavePath)) return;
        try
        {
            var d = JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(SavePath));
            if (d is null) return;
            AutoRecordOnAir = d.AutoRecordOnAir;
            // A blank folder or a non-positive bitrate in the file keeps the defaults;
            // AutoRecordOnAir is taken as stored.
            if (!string.IsNullOrWhiteSpace(d.RecordingFolder))  RecordingFolder  = d.RecordingFolder;
            if (d.RecordingBitrate > 0) RecordingBitrate = d.RecordingBitrate;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "LocalRecordingService: no se pudo leer {Path}", SavePath);
        }
    }

    /// <summary>
    /// Disposing ends any active recording; with none active, Stop returns at once.
    /// </summary>
    public void Dispose() => Stop();

    private sealed class SettingsData
    {
        public bool   AutoRecordOnAir  { get; set; }
        public string RecordingFolder  { get; set; } = "";
        public int    RecordingBitrate { get; set; }
    }
}
