using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

namespace StreamBoss.Services;

/// <summary>Franja horaria en la que se retransmite la otra radio. Days: lunes primero (0 = Lun … 6 = Dom).</summary>
public sealed class RelaySchedule
{
    public bool Enabled { get; set; }
    public TimeSpan Start { get; set; } = new(20, 0, 0);
    public TimeSpan End { get; set; } = new(22, 0, 0);
    public bool[] Days { get; set; } = new bool[7];
}

/// <summary>
/// "Retransmitir otra radio": decodifica el streaming de otra emisora (Media Foundation acepta URLs)
/// y lo mete en el mezclador del motor mientras dura la retransmisión; los decks quedan en silencio
/// (relay ducking) y vuelven al detenerla. Un timer revisa la programación (días + franja horaria).
/// </summary>
public sealed class RadioRelayService : IDisposable
{
    // Los estáticos van antes de Instance: el constructor ya los usa (Load).
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "radio_relay.json");

    private static readonly string[] DayNames = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    public static readonly RadioRelayService Instance = new();

    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public RelaySchedule Schedule { get; private set; } = new();

    public float Volume
    {
        get => _output.Volume;
        // This is the gain on the relayed signal alone, before it reaches the mixer.
        set => _output.Volume = Math.Clamp(value, 0f, 1f);
    }

    public bool IsRelaying { get; private set; }
    public string StatusText { get; private set; } = "Detenida";

    /// <summary>Cambió IsRelaying o StatusText (se dispara desde cualquier hilo).</summary>
    public event Action? StateChanged;

    // Cadena fija que entra al mezclador: el hilo lector la llena ya en 44.1 kHz estéreo float;
    // si se vacía entrega silencio (ReadFully), así el mixer nunca la descarta por sí solo.
    private readonly BufferedWaveProvider _buffer;
    private readonly VolumeSampleProvider _output;
    private readonly System.Threading.Timer _scheduleTimer;
    private readonly object _lock = new();
    private readonly object _scheduleLock = new();
    private CancellationTokenSource? _cts;
    private bool _wasInWindow;

    private RadioRelayService()
    {
        // AddSamples drops data beyond 10 s instead of throwing. The pump normally keeps the
        // buffer under about 3 s.
        _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2))
        {
            BufferDuration = TimeSpan.FromSeconds(10),
            DiscardOnBufferOverflow = true
        };
        _output = new VolumeSampleProvider(_buffer.ToSampleProvider()) { Volume = 1f };
        Load();
        // The first check runs after 2 s, then every 30 s. A slot edge can be acted on up to 30 s
        // late.
        _scheduleTimer = new System.Threading.Timer(_ => CheckSchedule(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
    }

    public void Start()
    {
        CancellationTokenSource cts;
        string url;
        lock (_lock)
        {
            // Calls while already relaying, or with no URL, do nothing. This lets the schedule and
            // the user both call Start.
            if (IsRelaying || string.IsNullOrWhiteSpace(Url)) return;
            cts = _cts = new CancellationTokenSource();
            // Any audio left from an earlier session is dropped before the output rejoins the mix.
            _buffer.ClearBuffer();
            RadioEngineService.Instance.RegisterMixerInput(_output);
            RadioEngineService.Instance.SetRelayDucking(true);
            IsRelaying = true;
            StatusText = $"Conectando a {DisplayName}…";
            url = Url;
        }
        Log.Information("RadioRelay: inicio de retransmisión {Url}", url);
        // The event is raised outside _lock, so handlers on any thread never run while the lock is
        // held.
        StateChanged?.Invoke();
        new Thread(() => Pump(url, cts)) { IsBackground = true, Name = "RadioRelay" }.Start();
    }

    public void Stop() => StopSession(null, "Detenida");

    /// <summary>Cierra la sesión indicada (o la actual si owner es null): sale del mix y devuelve los decks.</summary>
    private void StopSession(CancellationTokenSource? owner, string status)
    {
        lock (_lock)
        {
            // A pump thread passes its own CTS as owner. If a newer session has replaced _cts, the
            // stale thread must not close the new session. A null owner (user, schedule, Dispose)
            // stops whatever is running.
            if (!IsRelaying || (owner != null && owner != _cts)) return;
            _cts?.Cancel();
            _cts = null;
            RadioEngineService.Instance.UnregisterMixerInput(_output);
            RadioEngineService.Instance.SetRelayDucking(false);
            _buffer.ClearBuffer();
            IsRelaying = false;
            StatusText = status;
        }
        Log.Information("RadioRelay: retransmisión detenida ({Status})", status);
        StateChanged?.Invoke();
    }

    // Hilo lector (MTA): abre la URL, convierte a 44.1 kHz estéreo y llena el buffer al ritmo del mix.
    private void Pump(string url, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        while (!ct.IsCancellationRequested)
        {
            string reason;
            try
            {
                using var reader = new MediaFoundationReader(url,
                    new MediaFoundationReader.MediaFoundationReaderSettings { SingleReaderObject = true });
                ISampleProvider src = reader.ToSampleProvider();
                if (src.WaveFormat.Channels == 1) src = new MonoToStereoSampleProvider(src);
                // Mono is made stereo before resampling. The buffer accepts exactly 44.1 kHz
                // stereo float, and nothing converts after this point.
                if (src.WaveFormat.SampleRate != 44100) src = new WdlResamplingSampleProvider(src, 44100);

                SetStatus(cts, $"Retransmitiendo {DisplayName}");
                // 44100 / 5 * 2 = 17640 floats is 200 ms of 44.1 kHz stereo per read. The byte
                // array is 17640 * 4 = 70560 bytes.
                var samples = new float[44100 / 5 * 2];
                var bytes = new byte[samples.Length * 4];
                int n;
                while (!ct.IsCancellationRequested && (n = src.Read(samples, 0, samples.Length)) > 0)
                {
                    // No adelantarse más de 3 s al mezclador (un stream en vivo llega a ráfagas).
                    while (_buffer.BufferedDuration > TimeSpan.FromSeconds(3) && !ct.IsCancellationRequested)
                        Thread.Sleep(100);
                    if (ct.IsCancellationRequested) break;
                    // n counts floats, not bytes, so n * 4 is the byte length. Only the part
                    // actually read is copied and queued.
                    Buffer.BlockCopy(samples, 0, bytes, 0, n * 4);
                    _buffer.AddSamples(bytes, 0, n * 4);
                }
                // A Read of 0 means the stream ended. This goes through the same reconnect path as
                // a failure.
                reason = "La señal de la otra radio terminó";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "RadioRelay: fallo con {Url}", url);
                reason = $"No se pudo conectar: {ex.Message}";
            }

            // Cancellation means StopSession already cleaned up. Returning here avoids overwriting
            // the status of a session started after it.
            if (ct.IsCancellationRequested) return;
            if (!AutoReconnect) { StopSession(cts, reason); return; }
            SetStatus(cts, $"{reason} — reconectando en {ReconnectDelay.TotalSeconds:0} s…");
            // WaitOne returns true if the token is cancelled during the 5 s wait, so the thread
            // ends at once instead of reconnecting.
            if (ct.WaitHandle.WaitOne(ReconnectDelay)) return;
        }
    }

    private void SetStatus(CancellationTokenSource owner, string status)
    {
        lock (_lock)
        {
            // This uses the same ownership rule as StopSession. Status text from a pump thread
            // whose session was replaced is dropped.
            if (owner != _cts) return;
            StatusText = status;
        }
        StateChanged?.Invoke();
    }

    private string DisplayName => string.IsNullOrWhiteSpace(Name) ? Url : Name;

    // ── Programación ─────────────────────────────────────────────────────────

    private static int DayIndex(DateTime d) => ((int)d.DayOfWeek + 6) % 7;   // lunes = 0

    /// <summary>¿Cae 'now' dentro de una franja? Si End ≤ Start la franja cruza la medianoche.</summary>
    private bool IsInWindow(DateTime now)
    {
        var s = Schedule;
        if (!s.Enabled) return false;
        var t = now.TimeOfDay;
        if (s.Start < s.End)
            return s.Days[DayIndex(now)] && t >= s.Start && t < s.End;
        // For a slot crossing midnight, say 22:00–02:00: at 23:00 Monday, Monday's flag decides.
        // At 01:00 Tuesday, Monday's flag also decides, because the slot began the day before.
        // With Start equal to End, this branch covers the whole of each selected day.
        return (s.Days[DayIndex(now)] && t >= s.Start) || (s.Days[DayIndex(now.AddDays(-1))] && t < s.End);
    }

    // Arranca al entrar en la franja y detiene al salir; fuera de esos bordes respeta lo que haga el usuario.
    private void CheckSchedule()
    {
        // Timer callbacks can overlap, and Save triggers an extra immediate check. The lock stops
        // two checks from both seeing the entering edge and calling Start twice.
        lock (_scheduleLock)
        try
        {
            bool inWindow = IsInWindow(DateTime.Now);
            // _wasInWindow starts false. If the app starts inside a slot, the first check counts
            // as entering and starts relaying.
            bool was = _wasInWindow;
            _wasInWindow = inWindow;
            if (inWindow && !was && !IsRelaying)
            {
                Log.Information("RadioRelay: entra la franja programada");
                Start();
            }
            else if (!inWindow && was && IsRelaying)
            {
                Log.Information("RadioRelay: termina la franja programada");
                StopSession(null, "Detenida (fin de la programación)");
            }
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelay: fallo revisando la programación"); }
    }

    /// <summary>Texto de la próxima franja, para el panel.</summary>
    public string NextScheduleText()
    {
        var s = Schedule;
        if (!s.Enabled) return "Programación desactivada";
        if (!s.Days.Any(d => d)) return "Programación sin días seleccionados";
        var now = DateTime.Now;
        if (IsInWindow(now)) return $@"En horario ahora · hasta las {s.End:hh\:mm}";
        // i runs from 0 to 7 inclusive. Day 7 is today next week, reached when today is the only
        // selected day and its start has already passed.
        for (int i = 0; i <= 7; i++)
        {
            var day = now.Date.AddDays(i);
            // Today counts only while its start is still ahead. At or after Start, the search
            // moves on.
            if (!s.Days[DayIndex(day)] || (i == 0 && s.Start <= now.TimeOfDay)) continue;
            string when = i switch { 0 => "hoy", 1 => "mañana", _ => DayNames[DayIndex(day)] };
            return $@"Próxima: {when} {s.Start:hh\:mm} – {s.End:hh\:mm}";
        }
        return "Programación sin días seleccionados";
    }

    // ── Persistencia ─────────────────────────────────────────────────────────

    private sealed class SaveData
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public float Volume { get; set; } = 1f;
        public bool AutoReconnect { get; set; } = true;
        public RelaySchedule Schedule { get; set; } = new();
    }

    /// <summary>Guarda la configuración y vuelve a evaluar la programación enseguida.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            File.WriteAllText(SavePath, JsonSerializer.Serialize(new SaveData
            {
                Name = Name, Url = Url, Volume = Volume, AutoReconnect = AutoReconnect, Schedule = Schedule
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelay: no se pudo guardar {Path}", SavePath); }
        // A zero due time runs CheckSchedule right away on a pool thread. A changed slot then
        // takes effect without waiting up to 30 s, even if writing the file failed.
        _scheduleTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    private void Load()
    {
        if (!File.Exists(SavePath)) return;
        try
        {
            var d = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(SavePath));
            if (d is null) return;
            // Volume goes through the setter, so a stored value outside 0..1 is clamped.
            Name = d.Name; Url = d.Url; Volume = d.Volume; AutoReconnect = d.AutoReconnect;
            // A schedule whose Days is missing or not 7 entries long is ignored and the disabled
            // default stays, because the schedule code indexes Days by 0..6.
            if (d.Schedule.Days?.Length == 7) Schedule = d.Schedule;
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelay: no se pudo leer {Path}", SavePath); }
    }

    public void Dispose()
    {
        _scheduleTimer.Dispose();
        // Disposing the timer first means no new schedule check is queued after the stop.
        Stop();
    }
}
