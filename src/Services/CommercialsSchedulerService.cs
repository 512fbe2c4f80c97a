/*
 * Keeps a saved library of audio spots and plays them through the radio engine's jingle channel,
 * either on demand or in timed blocks. A singleton loads the library from a JSON file when it is
 * built. AddSpot, UpdateSpot, RemoveSpot and ToggleTarget save the file, raise SpotsChanged and
 * ask the jingles service to reload. A dispatcher timer checks whether a block is due; a block
 * fills a queue from a priority-weighted pool of spots eligible now and starts the first one. Each
 * time the engine reports a jingle has ended, the next queued spot plays, and the TV commercial
 * flag in AppState follows each spot's target.
 */
using System.IO;
using System.Text.Json;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Net.Http;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Threading;

namespace StreamBoss.Services;

// C1 — Comerciales / Programmatic Scheduling
public sealed class CommercialsSchedulerService
{
    /// <summary>
    /// Lives in the per-user roaming application data folder; Load and Save both use this path.
    /// </summary>
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "commercials.json");

    /// <summary>
    /// Path is the key for every lookup here, compared case-insensitively, and AddSpot refuses a
    /// second spot with the same path.
    /// </summary>
    private readonly List<SpotItem> _spots = new();
    /// <summary>
    /// Holds the rest of the current block; PlayQueueNext takes one spot from it each time a spot
    /// ends.
    /// </summary>
    private readonly Queue<SpotItem> _playQueue = new();
    /// <summary>
    /// Carries over between blocks, so each block starts in the weighted pool where the last one
    /// stopped; it stays put when AutoRotate is off.
    /// </summary>
    private int _rotationIndex = 0;
    /// <summary>
    /// Records whether this service has turned the TV flag on, so AppState is called only when that
    /// state changes.
    /// </summary>
    private bool _tvCommercialActive;

    /// <summary>
    /// A ten-second tick means a block can start up to ten seconds after NextBlockTime.
    /// </summary>
    private readonly DispatcherTimer _schedulerTimer = new() { Interval = TimeSpan.FromSeconds(10) };

    public IReadOnlyList<SpotItem> Spots => _spots;
    public bool IsSchedulerEnabled { get; private set; }
    /// <summary>
    /// Stays at MaxValue until StartScheduler runs, so a tick cannot trigger a block before then.
    /// </summary>
    public DateTime NextBlockTime { get; private set; } = DateTime.MaxValue;
    public int IntervalMinutes { get; private set; } = 30;
    public int SpotsPerBlock { get; private set; } = 2;
    public bool AutoRotate { get; private set; } = true;
    public SpotItem? NowPlaying { get; private set; }

    public event Action? SpotsChanged;
    public event Action? SchedulerStateChanged;
    public event Action? NowPlayingChanged;

    // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
    public static readonly CommercialsSchedulerService Instance = new();

    /// <summary>
    /// Load fills the library before the tick and jingle-end handlers are wired up.
    /// </summary>
    private CommercialsSchedulerService()
    {
        Load();
        _schedulerTimer.Tick += SchedulerTick;
        RadioEngineService.Instance.JingleStateChanged += OnJingleStateChanged;
    }

    public (bool ok, string? error) AddSpot(string path, string? name = null, string sponsor = "", string target = "Radio",
        string priority = "Normal", List<DayOfWeek>? days = null, TimeSpan? timeStart = null, TimeSpan? timeEnd = null,
        DateTime? dateFrom = null, DateTime? dateTo = null)
    {
        if (_spots.Any(s => string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)))
            return (false, "Este spot ya está en la biblioteca.");

        try
        {
            // Opening the file checks that it decodes as audio and gives its duration; any failure
            // returns the exception message and leaves the library unchanged.
            using var reader = new AudioFileReader(path);
            var resolvedName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name!;
            _spots.Add(new SpotItem(resolvedName, path, reader.TotalTime, 0, target, sponsor, priority, days,
                                    timeStart, timeEnd, dateFrom, dateTo));
            Save();
            SpotsChanged?.Invoke();
            // Sincroniza la cola de rotación de Jingles & Comerciales
            JinglesCommercialsService.Instance.Reload();
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // Reemplaza un spot existente (operaciones individuales de la librería)
    public bool UpdateSpot(SpotItem original, SpotItem updated)
    {
        var idx = _spots.FindIndex(s => string.Equals(s.Path, original.Path, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return false;
        _spots[idx] = updated;
        // Keeps NowPlaying on the new record so that later path checks and the display use the
        // updated values.
        if (string.Equals(NowPlaying?.Path, original.Path, StringComparison.OrdinalIgnoreCase)) NowPlaying = updated;
        Save();
        SpotsChanged?.Invoke();
        JinglesCommercialsService.Instance.Reload();
        return true;
    }

    public void RemoveSpot(SpotItem spot)
    {
        var idx = _spots.FindIndex(s => string.Equals(s.Path, spot.Path, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return;

        var removed = _spots[idx];
        var wasPlaying = string.Equals(NowPlaying?.Path, removed.Path, StringComparison.OrdinalIgnoreCase);
        // StopCurrent also empties the queue, so removing the spot that is playing ends the rest
        // of its block.
        if (wasPlaying) StopCurrent();

        // Removes all instances of this spot from the play queue
        if (_playQueue.Any(s => string.Equals(s.Path, removed.Path, StringComparison.OrdinalIgnoreCase)))
        {
            // A Queue cannot remove items from the middle, so it is rebuilt from a filtered copy
            // in the same order.
            var filtered = _playQueue.Where(s => !string.Equals(s.Path, removed.Path, StringComparison.OrdinalIgnoreCase)).ToList();
            _playQueue.Clear();
            foreach (var q in filtered) _playQueue.Enqueue(q);
        }

        _spots.RemoveAt(idx);
        Save();
        SpotsChanged?.Invoke();
        JinglesCommercialsService.Instance.Reload();
    }

    public void ToggleTarget(SpotItem spot)
    {
        var idx = _spots.FindIndex(s => string.Equals(s.Path, spot.Path, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return;

        // Cycles Radio → TV → Both → Radio; any other stored value becomes Radio.
        var nextTarget = _spots[idx].Target switch { "Radio" => "TV", "TV" => "Both", _ => "Radio" };
        _spots[idx] = _spots[idx].WithTarget(nextTarget);
        Save();
        SpotsChanged?.Invoke();
        JinglesCommercialsService.Instance.Reload();
    }

    public bool PlayNow(SpotItem spot) => PlaySpot(spot);

    private bool PlaySpot(SpotItem spot)
    {
        // Returning false when the file is missing lets PlayQueueNext move on to the next queued
        // spot.
        if (!File.Exists(spot.Path)) return false;

        NowPlaying = spot;
        bool includesTv = spot.Target is "TV" or "Both";
        // Playback runs on the engine; its end arrives later through OnJingleStateChanged.
        RadioEngineService.Instance.PlayJingle(spot.Path, JingleMode.Solo, 0.22f);

        // Manage TV ticker alert (if Target is TV or Both)
        if (includesTv && !_tvCommercialActive)
        {
            _tvCommercialActive = true;
            AppState.SetTvCommercial(spot.Name, true);
        }
        else if (!includesTv && _tvCommercialActive)
        {
            _tvCommercialActive = false;
            AppState.SetTvCommercial("", false);
        }

        // The play count goes up only if IndexOf finds the spot in the library. A queued spot that
        // was removed meanwhile still plays but is not counted.
        var idx = _spots.IndexOf(spot);
        if (idx >= 0)
        {
            _spots[idx] = spot.WithPlayCount(spot.PlayCount + 1);
            Save();
            SpotsChanged?.Invoke();
        }

        AppState.UpdateNowPlaying(spot.Name, "Comercial");
        NowPlayingChanged?.Invoke();
        return true;
    }

    public void StopCurrent()
    {
        _playQueue.Clear();

        // Remove TV ticker alert
        if (_tvCommercialActive)
        {
            _tvCommercialActive = false;
            AppState.SetTvCommercial("", false);
        }

        // NowPlaying is cleared before the engine stops, so the end notice this causes finds no
        // spot and does not advance the queue.
        NowPlaying = null;
        RadioEngineService.Instance.StopJingle();
        NowPlayingChanged?.Invoke();
    }

    private void OnJingleStateChanged(bool active)
    {
        // The engine event is moved onto the UI dispatcher because this state and the timer belong
        // to that thread. Nothing runs if there is no current Application.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (active || NowPlaying is null) return;

            NowPlaying = null;

            // When a queued spot starts, PlaySpot raises NowPlayingChanged itself; this branch
            // handles the end of the block.
            if (!PlayQueueNext())
            {
                // Remove TV ticker alert
                if (_tvCommercialActive)
                {
                    _tvCommercialActive = false;
                    AppState.SetTvCommercial("", false);
                }
                NowPlayingChanged?.Invoke();
            }
        });
    }

    /// <summary>
    /// Values are stored as given. The interval takes effect at the next StartScheduler or after
    /// the next block, and a spots-per-block value of zero or less queues nothing.
    /// </summary>
    public void ConfigureScheduler(int intervalMinutes, int spotsPerBlock, bool autoRotate)
    {
        IntervalMinutes = intervalMinutes;
        SpotsPerBlock = spotsPerBlock;
        AutoRotate = autoRotate;
    }

    public bool StartScheduler()
    {
        // Refuses to start with an empty library. The first block is one full interval away:
        // starting at 10:00 with 30 minutes gives 10:30.
        if (_spots.Count == 0) return false;
        NextBlockTime = DateTime.Now.AddMinutes(IntervalMinutes);
        IsSchedulerEnabled = true;
        _schedulerTimer.Start();
        SchedulerStateChanged?.Invoke();
        return true;
    }

    public void StopScheduler()
    {
        IsSchedulerEnabled = false;
        _schedulerTimer.Stop();
        SchedulerStateChanged?.Invoke();
    }

    private void SchedulerTick(object? sender, EventArgs e)
    {
        if (DateTime.Now >= NextBlockTime)
        {
            PlayNextBlock();
            // The next time is measured from when this block fired and moves forward even when no
            // spot was eligible.
            NextBlockTime = DateTime.Now.AddMinutes(IntervalMinutes);
        }
        // Raised on every tick so listeners can refresh a countdown to NextBlockTime.
        SchedulerStateChanged?.Invoke();
    }

    public bool PlayNextBlock()
    {
        // Restricciones: día de la semana, rango de horario y vigencia (fecha desde/hasta).
        var eligible = _spots.Where(s => s.IsEligibleNow()).ToList();
        if (eligible.Count == 0)
        {
            Serilog.Log.Information("Comerciales: ningún spot elegible ahora mismo (día/horario/vigencia) — bloque salteado.");
            return false;
        }

        // Alta prioridad pesa más en la rotación (Rotation Weight)
        var pool = BuildWeightedPool(eligible);
        // Drops whatever was left of the previous block but does not stop the spot that is
        // playing.
        _playQueue.Clear();

        for (int i = 0; i < SpotsPerBlock; i++)
        {
            // For pool [A, B, A] and two spots per block, index 0 gives A, B, and the next block
            // at index 2 gives A, A (3 % 3 = 0). With AutoRotate off, every slot repeats one spot.
            _playQueue.Enqueue(pool[_rotationIndex % pool.Count]);
            if (AutoRotate) _rotationIndex++;
        }

        PlayQueueNext();
        return true;
    }

    private static List<SpotItem> BuildWeightedPool(List<SpotItem> eligible)
    {
        var pool = new List<SpotItem>();
        // The caller has already checked that the list is not empty, so Max has values to work on.
        int maxWeight = eligible.Max(s => s.PriorityWeight);
        // Each pass adds every spot whose weight is above the pass number. Weights A=2 and B=1
        // give the passes A, B then A, so the pool is [A, B, A].
        for (int w = 0; w < maxWeight; w++)
        {
            foreach (var spot in eligible)
                if (spot.PriorityWeight > w) pool.Add(spot);
        }
        return pool;
    }

    // Suena el siguiente spot de la cola que se pueda reproducir; false si no quedó ninguno.
    private bool PlayQueueNext()
    {
        // Spots that fail to play are dequeued and skipped until one starts or the queue is empty.
        while (_playQueue.Count > 0)
            if (PlaySpot(_playQueue.Dequeue())) return true;
        return false;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);

            // Duration is stored as whole milliseconds, and the whole file is rewritten on each
            // save.
            var data = _spots.Select(s => new SpotData(
                s.Name, s.Path, (long)s.Duration.TotalMilliseconds, s.PlayCount, s.Target, s.Sponsor, s.Priority,
                s.Days, s.TimeStart, s.TimeEnd, s.DateFrom, s.DateTo)).ToList();

            File.WriteAllText(DataPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Comerciales: no se pudo guardar {Path}", DataPath); }
    }

    private void Load()
    {
        try
        {
            // A missing file leaves the library empty.
            if (!File.Exists(DataPath)) return;

            var data = JsonSerializer.Deserialize<List<SpotData>>(File.ReadAllText(DataPath));
            if (data is null) return;

            foreach (var d in data)
            {
                // Entries whose audio file no longer exists are dropped silently and disappear
                // from the file at the next Save.
                if (File.Exists(d.Path))
                {
                    // Duration is taken from the stored value; the audio file is not reopened.
                    _spots.Add(new SpotItem(d.Name, d.Path, TimeSpan.FromMilliseconds(d.DurationMs), d.PlayCount, d.Target,
                                            d.Sponsor, d.Priority, d.Days, d.TimeStart, d.TimeEnd, d.DateFrom, d.DateTo));
                }
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Comerciales: no se pudo cargar {Path}", DataPath); }
    }
}
