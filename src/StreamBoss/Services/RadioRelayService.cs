using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// "Retransmitir otra radio": toma el streaming de otra emisora y lo mete en la mezcla del motor
/// (<see cref="RadioEngineService.RegisterMixerInput"/>), así sale al monitor y al stream propio.
/// Un hilo lee la URL y llena un búfer; el mezclador lee del búfer (silencio si falta señal).
/// Con <see cref="Schedule"/> activo arranca y se detiene sola en su horario.
/// </summary>
public sealed class RadioRelayService : IDisposable
{
    public static readonly RadioRelayService Instance = new();

    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "radio_relay.json");

    private static readonly string[] DayNames = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };

    public sealed class RelaySchedule
    {
        public bool Enabled { get; set; }
        public TimeSpan Start { get; set; } = new(8, 0, 0);
        public TimeSpan End { get; set; } = new(10, 0, 0);
        public bool[] Days { get; set; } = new bool[7];   // 0 = Lun … 6 = Dom
    }

    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public RelaySchedule Schedule { get; set; } = new();

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            lock (_lock) if (_input != null) _input.Volume = _volume;
        }
    }

    public bool IsRelaying { get; private set; }
    public string StatusText { get; private set; } = "Detenida";

    /// <summary>Cambió IsRelaying o StatusText (llega desde cualquier hilo).</summary>
    public event Action? StateChanged;

    private readonly object _lock = new();
    private readonly System.Threading.Timer _scheduleTimer;
    private float _volume = 1f;
    private VolumeSampleProvider? _input;
    private CancellationTokenSource? _cts;
    private bool _startedBySchedule;

    private RadioRelayService()
    {
        Load();
        _scheduleTimer = new System.Threading.Timer(_ => CheckSchedule(), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    public void Start()
    {
        string url = Url.Trim();
        CancellationToken token;
        lock (_lock)
        {
            if (IsRelaying || string.IsNullOrEmpty(url)) return;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            IsRelaying = true;
        }
        SetStatus("Conectando…");
        Task.Run(() => Run(url, token));
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!IsRelaying) return;
            _cts?.Cancel();
            _startedBySchedule = false;
            IsRelaying = false;
        }
        Detach();
        SetStatus("Detenida");
    }

    private void Run(string url, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var reader = new MediaFoundationReader(url);
                var buffer = new BufferedWaveProvider(reader.WaveFormat)
                {
                    BufferDuration = TimeSpan.FromSeconds(10),
                    DiscardOnBufferOverflow = true,
                };
                ISampleProvider src = buffer.ToSampleProvider();
                if (src.WaveFormat.SampleRate != 44100) src = new WdlResamplingSampleProvider(src, 44100);
                if (src.WaveFormat.Channels == 1) src = new MonoToStereoSampleProvider(src);
                Attach(src, token);
                SetStatus("Retransmitiendo " + (string.IsNullOrWhiteSpace(Name) ? url : Name));

                var chunk = new byte[Math.Max(4096, reader.WaveFormat.AverageBytesPerSecond / 4)];
                while (!token.IsCancellationRequested)
                {
                    if (buffer.BufferedDuration > TimeSpan.FromSeconds(3)) { Thread.Sleep(100); continue; }
                    int n = reader.Read(chunk, 0, chunk.Length);
                    if (n <= 0) break;   // la emisora cortó
                    buffer.AddSamples(chunk, 0, n);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "RadioRelayService: fallo retransmitiendo {Url}", url);
                if (!token.IsCancellationRequested) SetStatus("Error: " + ex.Message);
            }
            finally
            {
                Detach();
            }

            if (token.IsCancellationRequested) return;
            if (!AutoReconnect) break;
            SetStatus("Se cortó la señal — reconectando en 5 s…");
            if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5))) return;
        }

        lock (_lock)
        {
            if (token.IsCancellationRequested) return;
            IsRelaying = false;
            _startedBySchedule = false;
        }
        SetStatus("Detenida: la emisora dejó de transmitir");
    }

    private void Attach(ISampleProvider src, CancellationToken token)
    {
        lock (_lock)
        {
            if (token.IsCancellationRequested) return;
            _input = new VolumeSampleProvider(src) { Volume = _volume };
            RadioEngineService.Instance.RegisterMixerInput(_input);
        }
    }

    private void Detach()
    {
        VolumeSampleProvider? input;
        lock (_lock) { input = _input; _input = null; }
        if (input != null) RadioEngineService.Instance.UnregisterMixerInput(input);
    }

    private void SetStatus(string text)
    {
        StatusText = text;
        StateChanged?.Invoke();
    }

    // ── Horario ─────────────────────────────────────────────────────────

    private void CheckSchedule()
    {
        try
        {
            if (!Schedule.Enabled || string.IsNullOrWhiteSpace(Url)) return;
            bool inWindow = InWindow(DateTime.Now);
            if (inWindow && !IsRelaying)
            {
                Start();
                _startedBySchedule = IsRelaying;
            }
            else if (!inWindow && IsRelaying && _startedBySchedule)
            {
                Stop();
            }
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelayService: fallo revisando el horario"); }
    }

    private bool InWindow(DateTime now)
    {
        int day = ((int)now.DayOfWeek + 6) % 7;
        if (Schedule.Days.Length <= day || !Schedule.Days[day]) return false;
        var t = now.TimeOfDay;
        return Schedule.Start <= Schedule.End
            ? t >= Schedule.Start && t < Schedule.End
            : t >= Schedule.Start || t < Schedule.End;   // ventana que cruza medianoche
    }

    /// <summary>Texto para la UI: la próxima retransmisión programada.</summary>
    public string NextScheduleText()
    {
        if (!Schedule.Enabled) return "Sin programación";
        if (!Schedule.Days.Any(d => d)) return "Elegí al menos un día";

        var now = DateTime.Now;
        if (InWindow(now)) return $"En horario — hasta las {Schedule.End:hh\\:mm}";

        for (int i = 0; i < 8; i++)
        {
            var date = now.Date.AddDays(i);
            int day = ((int)date.DayOfWeek + 6) % 7;
            if (day >= Schedule.Days.Length || !Schedule.Days[day]) continue;
            if (date + Schedule.Start <= now) continue;
            string when = i == 0 ? "hoy" : i == 1 ? "mañana" : DayNames[day];
            return $"Próxima: {when} {Schedule.Start:hh\\:mm}–{Schedule.End:hh\\:mm}";
        }
        return "Sin programación";
    }

    // ── Persistencia ────────────────────────────────────────────────────

    private sealed class RelayData
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public float Volume { get; set; } = 1f;
        public bool AutoReconnect { get; set; } = true;
        public RelaySchedule? Schedule { get; set; }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = new RelayData { Name = Name, Url = Url, Volume = Volume, AutoReconnect = AutoReconnect, Schedule = Schedule };
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelayService: no se pudo guardar {Path}", SavePath); }
    }

    private void Load()
    {
        if (!File.Exists(SavePath)) return;
        try
        {
            var data = JsonSerializer.Deserialize<RelayData>(File.ReadAllText(SavePath));
            if (data == null) return;
            Name = data.Name;
            Url = data.Url;
            Volume = data.Volume;
            AutoReconnect = data.AutoReconnect;
            Schedule = data.Schedule ?? new RelaySchedule();
            if (Schedule.Days.Length != 7) Schedule.Days = new bool[7];
        }
        catch (Exception ex) { Log.Warning(ex, "RadioRelayService: no se pudo leer {Path}", SavePath); }
    }

    public void Dispose()
    {
        _scheduleTimer.Dispose();
        Stop();
    }
}
