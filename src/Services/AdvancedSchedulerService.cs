/*
 * Stores the scheduler rules (music blocks, ad batches, rotation elements, individual spots, the
 * hour announcer and the liner) as one JSON file, and fires them from two sources. A 20-second
 * DispatcherTimer checks the clock-based rules, and RadioEngineService's DeckTrackLoaded event
 * advances the song-count rules. Spots, batches, liners and hour clips go into one FIFO queue that
 * plays one item at a time on the jingle player; the next item starts only when JingleStateChanged
 * reports false. Rotation elements go straight to the clip player, and music blocks scan a folder
 * and prepend its tracks to AutoDJ. Each rule keeps a LastTriggeredAt stamp or a song counter so
 * it fires once per slot.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using NAudio.Wave;
using Serilog;
using StreamBoss.Models;

namespace StreamBoss.Services;

/// <summary>
/// Programador Avanzado: bloques musicales, tandas publicitarias, elementos de
/// rotación, recordatorios puntuales, identificación horaria y pisadores.
/// Todo esto se guarda en advanced_scheduler.json y se dispara vía un reloj
/// que válida cada ~20 s si toca alguna regla.
/// </summary>
public sealed class AdvancedSchedulerService
{
    /// <summary>
    /// The file lives under the roaming ApplicationData folder; Save creates the StreamBoss
    /// directory if it is missing.
    /// </summary>
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "advanced_scheduler.json");

    /// <summary>
    /// The instance is built eagerly. Building it loads the file, starts the timer and subscribes
    /// to RadioEngineService.Instance. The DispatcherTimer is tied to the dispatcher of the thread
    /// that first touches this type.
    /// </summary>
    public static readonly AdvancedSchedulerService Instance = new();

    // Datos persistidos
    public List<MusicBlockItem>      MusicBlocks      { get; private set; } = new();
    public List<AdBatchItem>         AdBatches        { get; private set; } = new();
    public List<RotationElementItem> RotationElements { get; private set; } = new();
    public List<IndividualSpotItem>  IndividualSpots  { get; private set; } = new();
    /// <summary>
    /// HourAnnouncer and Liner have no public setter. Callers change the objects themselves and
    /// then persist them with SaveHourAnnouncer or SaveLiner.
    /// </summary>
    public HourAnnouncerConfig       HourAnnouncer    { get; private set; } = new();
    public LinerConfig               Liner            { get; private set; } = new();

    // Logros en memoria (no se persisten): "Actividad reciente"
    private readonly List<string> _recentActivity = new();
    /// <summary>
    /// Raised after every add or remove, after the save methods and after TriggerLiner. It is not
    /// raised when CheckSchedule only stamps LastTriggeredAt.
    /// </summary>
    public event Action? DataChanged;
    /// <summary>
    /// Receives the formatted line that was just inserted at the front of RecentActivity.
    /// </summary>
    public event Action<string>? ActivityLogged;
    /// <summary>
    /// Exposes the live list, newest first and capped at 20 entries, not a snapshot.
    /// </summary>
    public IReadOnlyList<string> RecentActivity => _recentActivity;

    /// <summary>
    /// Extensions are compared against the lower-cased result of Path.GetExtension, so ".MP3" also
    /// matches. Files with any other extension are ignored in every folder scan.
    /// </summary>
    private static readonly string[] AudioExtensions = new[] { ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac", ".wma" };

    // ---------------------------------------------------------------------
    // Reloj principal y cola de anuncios (Pisadores/Spots/Tandas/Hora).
    // ---------------------------------------------------------------------
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// A DuckFactor of -1 marks an item that must play in Solo mode.
    /// </summary>
    private readonly Queue<(string Path, string Name, string Source, float DuckFactor, float Volume)> _announceQueue = new();
    /// <summary>
    /// Stays true from the first dequeue until PlayNextAnnouncement finds the queue empty. This
    /// stops EnqueueAnnouncement from starting a second jingle over the current one.
    /// </summary>
    private bool _announcePlaying;
    /// <summary>
    /// Shared source of random sort keys for the shuffled branch of PickFiles.
    /// </summary>
    private static readonly Random _rnd = new();

    private AdvancedSchedulerService()
    {
        // Loading first means the first tick already sees the stored LastTriggeredAt values, so
        // rules that fired earlier today do not fire again.
        Load();

        // The first tick comes 20 s after Start. Each minute gets about three ticks, so the
        // minute-based rules rely on their stamps to fire only once.
        _timer.Tick += (_, _) => CheckSchedule();
        _timer.Start();

        // Every track loaded on any deck counts as one song for the rotation, song-based batch and
        // liner counters.
        RadioEngineService.Instance.DeckTrackLoaded += OnDeckTrackLoaded;
        // The end-of-jingle notification is what advances the announcement queue.
        RadioEngineService.Instance.JingleStateChanged += OnJingleStateChanged;
    }

    // ---------------------------------------------------------------------
    // CRUD
    // ---------------------------------------------------------------------
    public void AddMusicBlock(MusicBlockItem item) { MusicBlocks.Add(item); Save(); DataChanged?.Invoke(); }
    /// <summary>
    /// List.Remove returns false when the item is absent, but the file is saved and DataChanged
    /// raised either way.
    /// </summary>
    public void RemoveMusicBlock(MusicBlockItem item) { MusicBlocks.Remove(item); Save(); DataChanged?.Invoke(); }
    public void AddAdBatch(AdBatchItem item) { AdBatches.Add(item); Save(); DataChanged?.Invoke(); }
    public void RemoveAdBatch(AdBatchItem item) { AdBatches.Remove(item); Save(); DataChanged?.Invoke(); }
    public void AddRotationElement(RotationElementItem item) { RotationElements.Add(item); Save(); DataChanged?.Invoke(); }
    public void RemoveRotationElement(RotationElementItem item) { RotationElements.Remove(item); Save(); DataChanged?.Invoke(); }
    public void AddIndividualSpot(IndividualSpotItem item) { IndividualSpots.Add(item); Save(); DataChanged?.Invoke(); }
    public void RemoveIndividualSpot(IndividualSpotItem item) { IndividualSpots.Remove(item); Save(); DataChanged?.Invoke(); }
    /// <summary>
    /// Changes nothing by itself; it writes whatever the caller already set on HourAnnouncer.
    /// </summary>
    public void SaveHourAnnouncer() { Save(); DataChanged?.Invoke(); }
    public void SaveLiner() { Save(); DataChanged?.Invoke(); }

    // ---------------------------------------------------------------------
    // Validación del reloj (llamado cada 20 s)
    // ---------------------------------------------------------------------
    private void CheckSchedule()
    {
        var now = DateTime.Now;
        // Converts the Sunday-first DayOfWeek into a Monday-first index. Sunday 0 gives (0+6)%7 =
        // 6 and Monday 1 gives 0, so every Days array must have seven entries starting on Monday.
        int dayIndex = ((int)now.DayOfWeek + 6) % 7; // 0=Lun...6=Dom

        // Bloques musicales por hora exacta
        foreach (var block in MusicBlocks.Where(b => b.Active))
        {
            if (!block.Days[dayIndex]) continue;
            // Limits a block to once per calendar day, whichever matching minute fired it.
            if (block.LastTriggeredAt?.Date == now.Date) continue;
            // Only hour and minute are compared, so the block matches during one minute. If no
            // tick lands in that minute, for example because the app was closed, the block is
            // skipped for that day.
            if (!IsAtMinute(now, block.StartTime)) continue;

            // The stamp is saved before the async scan starts, so the remaining ticks in the same
            // minute skip the block even while it is still building.
            block.LastTriggeredAt = now;
            Save();
            // The task is not awaited; TriggerMusicBlockAsync catches and logs its own failures.
            _ = TriggerMusicBlockAsync(block);
        }

        // Tandas con activación por tiempo
        foreach (var batch in AdBatches.Where(a => a.Active && a.ActivationMode == AdActivationMode.CadaNMinutos))
        {
            if (!batch.Days[dayIndex]) continue;
            // Both window ends are inclusive.
            if (!InTimeWindow(now, batch.TimeStart, batch.TimeEnd)) continue;

            // With IntervalMinutes 30 and a last run at 10:00:00, a tick at 10:29:50 (29.8 min) is
            // not due and one at 10:30:10 is. Each run can therefore slip up to about 20 s later.
            // With no stamp, the first tick inside the window fires. A value of 0 or less is due
            // on every tick.
            bool due = !batch.LastTriggeredAt.HasValue ||
                       (now - batch.LastTriggeredAt.Value).TotalMinutes >= batch.IntervalMinutes;
            if (!due) continue;

            batch.LastTriggeredAt = now;
            Save();
            TriggerAdBatch(batch);
        }

        // Recordatorios puntuales
        foreach (var spot in IndividualSpots.Where(s => s.Active))
        {
            if (!spot.Days[dayIndex]) continue;
            // Spots follow the same once-per-day, one-minute rule as music blocks.
            if (spot.LastTriggeredAt?.Date == now.Date) continue;
            if (!IsAtMinute(now, spot.Time)) continue;

            spot.LastTriggeredAt = now;
            Save();
            // Uses the default 22 % duck. If the file is missing, the queue drops it, but the
            // stamp and the activity line are still written.
            EnqueueAnnouncement(spot.AudioPath, spot.Name, "Spot programado");
            LogActivity($"Spot: {spot.Name}", "Spot programado");
        }

        // Identificación horaria
        if (HourAnnouncer.Active && now.Minute == 0)
        {
            // The key is the current hour with minutes and seconds cut off. The three ticks inside
            // minute 0 share one key, so only the first plays.
            var key = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            if (HourAnnouncer.LastTriggeredAt != key)
            {
                HourAnnouncer.LastTriggeredAt = key;
                Save();
                // Here now.Minute is always 0, so the announcement from this path never includes a
                // minute clip.
                TriggerHourAnnouncement(now);
            }
        }
    }

    /// <summary>
    /// Seconds are ignored and only the Hours and Minutes parts of target are used.
    /// </summary>
    private static bool IsAtMinute(DateTime now, TimeSpan target) =>
        now.Hour == target.Hours && now.Minute == target.Minutes;

    /// <summary>
    /// Both ends are inclusive. For 22:00 to 02:00 the start is later than the end: 23:30 passes
    /// through t &gt;= start, 01:00 passes through t &lt;= end, and 12:00 fails both.
    /// </summary>
    private static bool InTimeWindow(DateTime now, TimeSpan start, TimeSpan end)
    {
        var t = now.TimeOfDay;
        if (start <= end) return t >= start && t <= end;
        // Ventana que cruza medianoche (ej. 22:00 → 02:00)
        return t >= start || t <= end;
    }

    // ---------------------------------------------------------------------
    // Eventos de escena para las reglas que dependen de canciones cargadas
    // ---------------------------------------------------------------------
    private void OnDeckTrackLoaded(string deck, string title, string bpm, string key)
    {
        // The deck, title, bpm and key arguments are not read; each load only advances counters.
        var now = DateTime.Now;
        int dayIndex = ((int)now.DayOfWeek + 6) % 7;

        // Elementos de rotación
        foreach (var rot in RotationElements.Where(r => r.Active))
        {
            if (!rot.Days[dayIndex]) continue;
            if (!InTimeWindow(now, rot.TimeStart, rot.TimeEnd)) continue;

            // Counters only move while the rule is active, today is enabled and the time is inside
            // its window. With EveryNSongs 3, the first and second loads give 1 and 2 and the
            // third reaches 3, resets to 0 and fires. A value of 1 or less fires on every counted
            // load.
            rot.SongsSinceLastTrigger++;
            if (rot.SongsSinceLastTrigger < rot.EveryNSongs) continue;

            rot.SongsSinceLastTrigger = 0;
            TriggerRotationElement(rot);
        }

        // Tandas con activación por canciones
        foreach (var batch in AdBatches.Where(a => a.Active && a.ActivationMode == AdActivationMode.CadaNCanciones))
        {
            if (!batch.Days[dayIndex]) continue;
            if (!InTimeWindow(now, batch.TimeStart, batch.TimeEnd)) continue;

            // Same counting as rotation elements. The stamp set below is not saved here and
            // reaches disk with the next Save from any other path.
            batch.SongsSinceLastTrigger++;
            if (batch.SongsSinceLastTrigger < batch.IntervalSongs) continue;

            batch.SongsSinceLastTrigger = 0;
            batch.LastTriggeredAt = now;
            TriggerAdBatch(batch);
        }

        // Pisadores automáticos
        if (Liner.Active)
        {
            // The liner counter has no day or time-window filter; every track load counts while
            // the liner is active.
            Liner.SongsSinceLastTrigger++;
            if (Liner.SongsSinceLastTrigger >= Liner.EveryNSongs)
            {
                Liner.SongsSinceLastTrigger = 0;
                TriggerLiner();
            }
        }
    }

    private void TriggerRotationElement(RotationElementItem r)
    {
        // Rotation elements skip the announcement queue and play on the clip player.
        var file = PickOneFile(r.FolderPath, r.Order);
        if (file == null) return;

        // Este elemento lleva su propio volumen; se aplica sobre ClipVolume
        // y se restaura al terminar.
        float prevVolume = RadioEngineService.Instance.ClipVolume;
        RadioEngineService.Instance.ClipVolume = (float)r.Volume;
        // The callback restores the volume captured just before this element changed it.
        RadioEngineService.Instance.PlayClipFile(file, () =>
        {
            RadioEngineService.Instance.ClipVolume = prevVolume;
        });
        LogActivity($"Elemento de rotación: {Path.GetFileNameWithoutExtension(file)}", r.Name);
    }

    public void TriggerLiner()
    {
        // PickFiles has no RandomNoRepeat case, so this falls into its default branch, a plain
        // shuffle of the folder.
        var file = PickOneFile(Liner.FolderPath, RotationOrder.RandomNoRepeat);
        if (file == null) return;

        Liner.LastPlayedName = Path.GetFileNameWithoutExtension(file);
        Liner.LastPlayedAt = DateTime.Now;
        // Pisador = atenúa lo que estaba sonando según DuckToPercent, a su propio volumen.
        EnqueueAnnouncement(file, Liner.LastPlayedName, "Pisadores automáticos",
            Liner.DuckToPercent / 100f, solo: false, volume: (float)Liner.LinerVolume);
        LogActivity($"Pisador: {Liner.LastPlayedName}", "Pisadores automáticos");
        // Lets the UI refresh LastPlayedName and LastPlayedAt.
        DataChanged?.Invoke();
    }

    private void TriggerAdBatch(AdBatchItem a)
    {
        // PickFiles returns at least one file when the folder has any, even if SpotsPerBatch is 0.
        // With ten files, SpotsPerBatch 3 and Alphabetical order, the first three paths are taken.
        // They are queued back to back and play in that order.
        var files = PickFiles(a.FolderPath, a.SpotsPerBatch, a.Order);
        if (files.Count == 0) return;

        foreach (var f in files)
            EnqueueAnnouncement(f, Path.GetFileNameWithoutExtension(f), $"Tanda: {a.Name}");

        LogActivity($"Tanda publicitaria \"{a.Name}\": {files.Count} spot(s)", a.Name);
    }

    private async Task TriggerMusicBlockAsync(MusicBlockItem b)
    {
        // A missing folder ends the block silently, without a log entry.
        if (!Directory.Exists(b.FolderPath)) return;

        try
        {
            // Escaneo on-demand a una lista local (sin DB — pedido del usuario,
            // la DB necesita importación explícita).
            var scanner = new MediaScannerService();
            var songs = new List<Song>();
            // Songs are collected through the SongFound event, so the handler must be attached
            // before scanning starts. Each run uses a new scanner and a new list.
            scanner.SongFound += songs.Add;
            await scanner.ScanFolderAsync(b.FolderPath);
            if (songs.Count == 0) return;

            // Persiste las canciones escaneadas para que el Historial muestre
            // portada/duración del bloque igual que las de la cola de AutoDJ.
            var db = new DatabaseService();
            // The database write runs on the thread pool, off the caller's thread.
            await Task.Run(() => db.UpsertSongBatch(songs));

            // Any order other than Alphabetical (by Title) or RecentlyAdded (newest DateAdded
            // first) shuffles by random Guid keys.
            IOrderedEnumerable<Song> ordered = b.Order switch
            {
                RotationOrder.Alphabetical  => songs.OrderBy(s => s.Title),
                RotationOrder.RecentlyAdded => songs.OrderByDescending(s => s.DateAdded),
                _                            => songs.OrderBy(_ => Guid.NewGuid()),
            };

            var queue = ordered.Select(s => new PlaylistItem
            {
                FilePath = s.FilePath,
                Title    = s.Title,
                Artist   = s.Artist,
                Duration = s.Duration
            }).ToList();

            // The block's tracks are placed ahead of whatever AutoDJ already had queued.
            RadioEngineService.Instance.AutoDJ.PrependNext(queue);

            LogActivity($"Bloque musical \"{b.Name}\": {queue.Count} pista(s)", b.Name);
        }
        catch (Exception ex)
        {
            // Any failure in the scan, database write or queueing ends here, because the caller
            // discards the task.
            Log.Warning(ex, "AdvancedSchedulerService: no se pudo armar el bloque {Name}", b.Name);
        }
    }

    // ---------------------------------------------------------------------
    // Identificación horaria
    // ---------------------------------------------------------------------
    public void TriggerHourAnnouncement(DateTime now)
    {
        // An empty or missing folder produces no announcement and no log.
        if (!Directory.Exists(HourAnnouncer.FolderPath)) return;

        // At 14:05 this looks for a file named exactly HRS14_O, falling back to HRS14, and then
        // for MIN05. If neither hour name exists, the hour part is skipped.
        var hourFile = FindFirstMatch(HourAnnouncer.FolderPath, $"HRS{now.Hour:D2}_O", $"HRS{now.Hour:D2}");
        var minFile  = now.Minute == 0
            ? null
            : FindFirstMatch(HourAnnouncer.FolderPath, $"MIN{now.Minute:D2}");

        // The hour clip always comes before the minute clip. Pieces that were not found are
        // dropped, so a lone MIN file can still play.
        var chain = new[] { hourFile, minFile }.Where(f => f != null).Cast<string>().ToList();
        if (chain.Count == 0) return;

        // "Esperar transición limpia": con la opción activa el anuncio atenúa
        // lo que suena al 22 %; sin ella suena solo, sin tocar el AutoDJ.
        foreach (var f in chain)
            EnqueueAnnouncement(f, Path.GetFileNameWithoutExtension(f), "Hora automática",
                solo: !HourAnnouncer.WaitForCleanTransition);

        // Logged whenever at least one clip was found, even if the queue later drops it.
        LogActivity($"Hora automática: {now:HH:mm}", "Identificación horaria");
    }

    /// <summary>
    /// Matches the whole file name without its extension, ignoring case. Prefixes are tried in the
    /// order given, so the first one found wins. Among files that share a name but differ in
    /// extension, the pick depends on the order returned by Directory.GetFiles.
    /// </summary>
    private static string? FindFirstMatch(string folder, params string[] prefixes)
    {
        if (!Directory.Exists(folder)) return null;
        var files = Directory.GetFiles(folder)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToList();

        foreach (var prefix in prefixes)
        {
            var match = files.FirstOrDefault(f =>
                Path.GetFileNameWithoutExtension(f).Equals(prefix, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>Devuelve los conteos reales de la carpeta para mostrarlos en la UI.</summary>
    public (int Total, int Horarios, int Oficiales, int Minutos) GetHourFolderStats()
    {
        if (string.IsNullOrEmpty(HourAnnouncer.FolderPath) || !Directory.Exists(HourAnnouncer.FolderPath))
            return (0, 0, 0, 0);

        var names = Directory.GetFiles(HourAnnouncer.FolderPath)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f => Path.GetFileNameWithoutExtension(f).ToUpperInvariant())
            .ToList();

        // "HRS07" (five characters) counts as an hour clip and "HRS07_O" as an official one.
        // "HRS7" counts in neither but still counts in Total. Any name starting with MIN counts as
        // a minute clip, whatever its length.
        int hours  = names.Count(n => n.StartsWith("HRS") && !n.EndsWith("_O") && n.Length == 5);
        int hoursO = names.Count(n => n.StartsWith("HRS") && n.EndsWith("_O"));
        int mins   = names.Count(n => n.StartsWith("MIN"));
        return (names.Count, hours, hoursO, mins);
    }

    public int GetLinerFileCount()
    {
        if (string.IsNullOrEmpty(Liner.FolderPath) || !Directory.Exists(Liner.FolderPath)) return 0;
        // Only top-level files with an audio extension are counted.
        return Directory.GetFiles(Liner.FolderPath)
            .Count(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
    }

    // ---------------------------------------------------------------------
    // Cola de anuncios (Spots / Tandas / Pisadores / Hora)
    // Todos usan JinglePlayer con Duck automático, SALVO los anuncios marcados
    // como "Solo", que suenan completos sin tocar el AutoDJ.
    // ---------------------------------------------------------------------
    /// <summary>
    /// <paramref name="duckFactor"/> 0.22 (default) atenúa lo que estaba sonando
    /// al 22 %; con <paramref name="solo"/> el anuncio suena sin Duck.
    /// <paramref name="volume"/> 0-1 es el volumen del anuncio.
    /// </summary>
    public void EnqueueAnnouncement(string path, string name, string source,
        float duckFactor = 0.22f, bool solo = false, float volume = 1f)
    {
        // A missing file is dropped without a log entry. Solo is stored as a DuckFactor of -1 so
        // the tuple needs no extra field.
        if (!File.Exists(path)) return;
        _announceQueue.Enqueue((path, name, source, solo ? -1f : duckFactor, volume));
        // Starts playback only when the queue is idle; otherwise the item waits for
        // OnJingleStateChanged.
        if (!_announcePlaying) PlayNextAnnouncement();
    }

    private void PlayNextAnnouncement()
    {
        // Clearing the flag lets the next EnqueueAnnouncement restart playback.
        if (_announceQueue.Count == 0) { _announcePlaying = false; return; }

        var (path, name, source, duck, volume) = _announceQueue.Dequeue();
        _announcePlaying = true;
        // The per-item volume is set before playing and put back to 1 when the jingle ends.
        RadioEngineService.Instance.JinglePlayer.Volume = volume;
        RadioEngineService.Instance.PlayJingle(path, duck < 0 ? JingleMode.Solo : JingleMode.Duck,
            duck < 0 ? 0.22f : duck);
        // The history entry is written when the item starts, not when it finishes.
        PlaybackHistoryService.Instance.Add(name, source, "", path);
    }

    private void OnJingleStateChanged(bool active)
    {
        // Start notifications are ignored; only the end of a jingle advances the queue.
        if (active) return;

        RadioEngineService.Instance.JinglePlayer.Volume = 1f;
        // The queue moves only on this signal, so until the current jingle reports its end, new
        // items wait behind it.
        if (_announcePlaying) PlayNextAnnouncement();
    }

    // ---------------------------------------------------------------------
    // Helpers de archivos
    // ---------------------------------------------------------------------
    private static string? PickOneFile(string folder, RotationOrder order)
        => PickFiles(folder, 1, order).FirstOrDefault();

    private static List<string> PickFiles(string folder, int count, RotationOrder order)
    {
        // An empty or missing folder yields an empty list. PickOneFile then returns null and its
        // callers stop.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new();

        var files = Directory.GetFiles(folder)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToList();

        // Alphabetical sorts by full path and RecentlyAdded by file creation time, newest first.
        // Any other value sorts by keys from _rnd.
        var ordered = order switch
        {
            RotationOrder.Alphabetical  => files.OrderBy(f => f),
            RotationOrder.RecentlyAdded => files.OrderByDescending(File.GetCreationTimeUtc),
            _                            => files.OrderBy(_ => _rnd.Next())
        };

        // Returns at least one file, and all of them if the folder has fewer than count.
        return ordered.Take(Math.Max(1, count)).ToList();
    }

    // ---------------------------------------------------------------------
    // Actividad reciente (Hoy)
    // ---------------------------------------------------------------------
    /// <summary>API pública para que otros servicios (mic rider, etc.) guarden
    /// un evento sin tener que pasar por las reglas del reloj. UI lo lee de RecentActivity.</summary>
    public void LogExternalActivity(string text) => LogActivity(text, "");

    private void LogActivity(string text, string source)
    {
        // Lines look like "09:30  Hora automática: 09:30", with the local time followed by two
        // spaces.
        var line = $"{DateTime.Now:HH:mm}  {text}";
        _recentActivity.Insert(0, line);
        // Keeps the newest 20 entries by removing the oldest from the end.
        if (_recentActivity.Count > 20) _recentActivity.RemoveAt(_recentActivity.Count - 1);
        ActivityLogged?.Invoke(line);
    }

    // ---------------------------------------------------------------------
    // Persistencia
    // ---------------------------------------------------------------------
    public void Save()
    {
        try
        {
            // The directory must exist before WriteAllText can create the file.
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = new SchedulerData
            {
                MusicBlocks = MusicBlocks,
                AdBatches = AdBatches,
                RotationElements = RotationElements,
                IndividualSpots = IndividualSpots,
                HourAnnouncer = HourAnnouncer,
                Liner = Liner
            };
            // Every call rewrites the whole file with all six sections. Errors are only logged, so
            // callers never see a failed save.
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdvancedSchedulerService: no se pudo guardar {Path}", SavePath);
        }
    }

    private void Load()
    {
        // Without a file, the empty defaults from the property initializers stay in place.
        if (!File.Exists(SavePath)) return;
        try
        {
            // Null is possible when the file holds the JSON literal null.
            var data = JsonSerializer.Deserialize<SchedulerData>(File.ReadAllText(SavePath));
            if (data == null) return;
            // Sections absent from the file become empty defaults, so none of these properties is
            // left null. A parse error keeps all the initial defaults.
            MusicBlocks      = data.MusicBlocks ?? new List<MusicBlockItem>();
            AdBatches        = data.AdBatches ?? new List<AdBatchItem>();
            RotationElements = data.RotationElements ?? new List<RotationElementItem>();
            IndividualSpots  = data.IndividualSpots ?? new List<IndividualSpotItem>();
            HourAnnouncer    = data.HourAnnouncer ?? new HourAnnouncerConfig();
            Liner            = data.Liner ?? new LinerConfig();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdvancedSchedulerService: no se pudo leer {Path}", SavePath);
        }
    }

    /// <summary>
    /// Nullable properties let a file that lacks a section deserialize it as null; Load then swaps
    /// in the empty default.
    /// </summary>
    private sealed class SchedulerData
    {
        public List<MusicBlockItem>?      MusicBlocks      { get; set; }
        public List<AdBatchItem>?         AdBatches        { get; set; }
        public List<RotationElementItem>? RotationElements { get; set; }
        public List<IndividualSpotItem>?  IndividualSpots  { get; set; }
        public HourAnnouncerConfig?       HourAnnouncer   { get; set; }
        public LinerConfig?               Liner            { get; set; }
    }
}
