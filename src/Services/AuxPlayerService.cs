/*
 * Plays a local audio queue through its own AudioService, whose output is added to the radio
 * engine's mixer so it is heard with the outgoing stream. The queue and the selected index live
 * here; PlayAt is the single entry point that loads a file, starts it, updates the index, raises
 * TrackChanged and PlaybackStateChanged, and logs history. When a track stops, OnTrackEnded
 * advances according to RepeatMode unless a manual Stop is in progress. Every edit to the queue
 * raises QueueChanged and rewrites the JSON file, which the constructor reads back on startup.
 */
using System.Text.Json;
using Serilog;
using NAudio.Wave;
using StreamBoss.Models;

namespace StreamBoss.Services
{
    /// <summary>Item de la cola del AuxPlayer.</summary>
    public sealed class AuxQueueItem
    {
        /// <summary>
        /// A new Guid is created for each instance and is not saved, so identifiers change after a
        /// restart.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string FilePath { get; init; } = "";
        public string Title { get; init; } = "";
        /// <summary>
        /// Stays zero when the file cannot be opened to read its length.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// Reproductor de audio local independiente.
    /// Se conecta al mezclador de salida del motor para poder escucharse
    /// junto con lo que se envía al stream.
    /// </summary>
    public sealed class AuxPlayerService
    {
        private static readonly string SavePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StreamBoss", "auxplayer.json");

        public AudioService Player { get; } = new();

        public float Volume
        {
            get => Player.Volume;
            set => Player.Volume = value;
        }

        public bool IsPlaying => Player.IsPlaying;

        private readonly List<AuxQueueItem> _queue = new();
        public IReadOnlyList<AuxQueueItem> Queue => _queue;

        /// <summary>
        /// Null means no track is selected; otherwise it is an index into _queue that edits keep
        /// pointing at the same item.
        /// </summary>
        public int? CurrentIndex { get; private set; }
        public AuxRepeatMode RepeatMode { get; set; }

        public event Action? QueueChanged;
        public event Action<int?>? TrackChanged;
        public event Action<bool>? PlaybackStateChanged;

        // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
        public static readonly AuxPlayerService Instance = new();

        private AuxPlayerService()
        {
            // Registers the player output with the engine's mixer once, for the lifetime of the
            // singleton.
            RadioEngineService.Instance.RegisterMixerInput(Player.Output);
            Player.PlaybackStopped += OnTrackEnded;
            Load();
        }

        /// <summary>Añade rutas de audio al final de la cola con su duración.</summary>
        public void AddFiles(IEnumerable<string> paths)
        {
            foreach (var p in paths)
            {
                var duration = TimeSpan.Zero;
                try
                {
                    // The reader is opened only to read TotalTime and is disposed right away; any
                    // error is swallowed and the file is still queued.
                    using var reader = new AudioFileReader(p);
                    duration = reader.TotalTime;
                }
                catch { }

                var item = new AuxQueueItem
                {
                    FilePath = p,
                    Title    = Path.GetFileNameWithoutExtension(p),
                    Duration = duration
                };
                _queue.Add(item);
            }
            QueueChanged?.Invoke();
            Save();
        }

        /// <summary>Elimina un ítem por índice; ajusta CurrentIndex si hace falta.</summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _queue.Count) return;
            _queue.RemoveAt(index);
            // Removing the current item clears only the index, leaving the player with whatever it
            // has loaded; removing an earlier item shifts the index down by one.
            if      (CurrentIndex == index) CurrentIndex = null;
            else if (CurrentIndex > index) CurrentIndex--;
            QueueChanged?.Invoke();
            Save();
        }

        /// <summary>Reordena la cola mediante drag &amp; drop.</summary>
        public void Reorder(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= _queue.Count ||
                toIndex   < 0 || toIndex   >= _queue.Count) return;
            var item = _queue[fromIndex];
            _queue.RemoveAt(fromIndex);
            _queue.Insert(toIndex, item);
            // Keeps CurrentIndex on the same item: moving index 1 to index 3 with the current
            // track at 2 leaves the current track at 1.
            if (CurrentIndex == fromIndex) CurrentIndex = toIndex;
            else if (CurrentIndex > fromIndex && CurrentIndex <= toIndex) CurrentIndex--;
            else if (CurrentIndex < fromIndex && CurrentIndex >= toIndex) CurrentIndex++;
            QueueChanged?.Invoke();
            Save();
        }

        /// <summary>Limpia toda la cola y detiene la reproducción.</summary>
        public void Clear()
        {
            // Stopping first makes the resulting PlaybackStopped ignored, so clearing does not try
            // to advance into an empty queue.
            Stop();
            _queue.Clear();
            CurrentIndex = null;
            QueueChanged?.Invoke();
            TrackChanged?.Invoke(null);
            Save();
        }

        /// <summary>Reproduce la pista en el índice indicado.</summary>
        public void PlayAt(int index)
        {
            if (index < 0 || index >= _queue.Count) return;
            var item = _queue[index];
            // The player is loaded and started before CurrentIndex changes, so listeners see the
            // new index only once playback is running.
            Player.Load(item.FilePath);
            Player.Play();
            CurrentIndex = index;
            TrackChanged?.Invoke(index);
            PlaybackStateChanged?.Invoke(true);
            // Player.Duration is read after Load, so the history entry carries the newly loaded
            // file's length.
            PlaybackHistoryService.Instance.Add(item.Title, "Aux Player", FormatDur(Player.Duration), item.FilePath);
        }

        public void Play()
        {
            // A paused track resumes in place; otherwise the selected track restarts, or the first
            // one when nothing is selected.
            if (Player.IsPaused) { Player.Resume(); PlaybackStateChanged?.Invoke(true); return; }
            if (CurrentIndex is int idx)        PlayAt(idx);
            else if (_queue.Count > 0)          PlayAt(0);
        }

        public void Pause()
        {
            Player.Pause();
            PlaybackStateChanged?.Invoke(false);
        }

        private bool _stopping; // Stop manual: el PlaybackStopped que dispara no pasa a la siguiente

        public void Stop()
        {
            _stopping = true;
            // The finally block clears the flag even if Player.Stop throws.
            try { Player.Stop(); } finally { _stopping = false; }
            PlaybackStateChanged?.Invoke(false);
        }

        public void Next()
        {
            // With no track selected, next is 0, so Next starts the queue; at the last item it
            // wraps only in RepeatAll.
            int? next = (CurrentIndex ?? -1) + 1;
            if (next < _queue.Count)        PlayAt(next.Value);
            else if (RepeatMode == AuxRepeatMode.RepeatAll && _queue.Count > 0) PlayAt(0);
        }

        public void Previous()
        {
            // With no track selected or at the first item, prev is negative and nothing happens.
            int prev = (CurrentIndex ?? 0) - 1;
            if (prev >= 0) PlayAt(prev);
        }

        private void OnTrackEnded()
        {
            if (_stopping) return;
            // RepeatOne replays the same index and ignores the rest of the queue.
            if (RepeatMode == AuxRepeatMode.RepeatOne && CurrentIndex is int ri)
            {
                PlayAt(ri);
                return;
            }

            int next = (CurrentIndex ?? -1) + 1;
            if (next < _queue.Count)
                PlayAt(next);
            else if (RepeatMode == AuxRepeatMode.RepeatAll && _queue.Count > 0)
                PlayAt(0);
            else
            {
                // Reaching the end without repeat clears the selection and tells listeners
                // playback has stopped.
                CurrentIndex = null;
                PlaybackStateChanged?.Invoke(false);
                TrackChanged?.Invoke(null);
            }
        }

        // ── Persistencia ────────────────────────────────────────────────────────────

        private record AuxQueueItemData(string FilePath, string Title, TimeSpan Duration);

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
                // Only path, title and duration are saved, as a JSON array in queue order; the
                // selection and repeat mode are not.
                var data = _queue.Select(q => new AuxQueueItemData(q.FilePath, q.Title, q.Duration)).ToArray();
                File.WriteAllText(SavePath, JsonSerializer.Serialize(data));
            }
            catch (Exception ex) { Log.Warning(ex, "AuxPlayerService: no se pudo guardar {Path}", SavePath); }
        }

        private void Load()
        {
            if (!File.Exists(SavePath)) return;
            try
            {
                var data = JsonSerializer.Deserialize<AuxQueueItemData[]>(File.ReadAllText(SavePath));
                if (data is null) return;
                // Entries whose file is missing or whose path is empty are skipped, so the loaded
                // queue can be shorter than the saved one.
                foreach (var d in data)
                    if (!string.IsNullOrEmpty(d.FilePath) && File.Exists(d.FilePath))
                        _queue.Add(new AuxQueueItem { FilePath = d.FilePath, Title = d.Title, Duration = d.Duration });
            }
            catch (Exception ex) { Log.Warning(ex, "AuxPlayerService: no se pudo leer {Path}", SavePath); }
        }

        /// <summary>
        /// Minutes are not wrapped into hours: 75 minutes 5 seconds prints as "75:05".
        /// </summary>
        private static string FormatDur(TimeSpan d) => $"{(int)d.TotalMinutes}:{d.Seconds:00}";
    }
}
