/*
 * Manages automatic AutoDJ queue building from two kinds of persisted rules: genre rules that
 * match songs by genre, and folder rules that match songs by file path prefix. Both build methods
 * load the whole song library, filter a pool per rule and hand it to PickSongsRotating, which
 * keeps a per-rule queue in _rotationState so consecutive builds continue through a pool instead
 * of restarting it. An eight-second dispatcher timer calls CheckMaintain, which appends freshly
 * built items to the engine's AutoDJ queue when it drops to a threshold. Rule edits raise
 * RulesChanged and rewrite the JSON file that the constructor loads.
 */
using System.Text.Json;
using System.Windows.Threading;
using StreamBoss.Models;
using Serilog;

namespace StreamBoss.Services
{
    public sealed class AutoDjFolderService
    {
        /// <summary>
        /// When true, CheckMaintain appends genre-rule items whenever the AutoDJ queue holds
        /// GenreRefillThreshold items or fewer; persisted by Save.
        /// </summary>
        public bool GenreMaintainAuto { get; set; } = false;

        public bool FolderMaintainAuto { get; set; } = false;

        public event Action? RulesChanged;
        public event Action? AutoRefilled;
        /// <summary>
        /// Created in the constructor after Load; each tick runs CheckMaintain on the dispatcher
        /// thread.
        /// </summary>
        private readonly DispatcherTimer _maintainTimer;
        private static readonly string SavePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StreamBoss", "autodj_rules.json");

        public static readonly AutoDjFolderService Instance = new();
        private static readonly Random _rng = new();

        public List<GenreRule> GenreRules { get; private set; } = new();
        /// <summary>
        /// Number of full passes over GenreRules per build; values below 1 are treated as 1.
        /// </summary>
        public int GenreRepeatRotation { get; set; } = 1;
        public int GenreRefillThreshold { get; set; } = 3;

        public List<FolderRule> FolderRules { get; private set; } = new();
        public int FolderRefillThreshold { get; set; } = 3;

        /// <summary>
        /// Leftover song queues per rule key ("genre:" or "folder:" plus the rule value), so the
        /// next build resumes where the last one stopped; this state is not saved to disk.
        /// </summary>
        private readonly Dictionary<string, Queue<Song>> _rotationState =
            new(StringComparer.OrdinalIgnoreCase);

        private AutoDjFolderService()
        {
            // Runs before the timer starts, so the first tick already sees the persisted rules and
            // flags.
            Load();
            _maintainTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _maintainTimer.Tick += (_, _) => CheckMaintain();
            _maintainTimer.Start();
        }

        /// <summary>Añade una regla de género y persiste.</summary>
        public void AddGenreRule(GenreRule rule)
        {
            GenreRules.Add(rule);
            // Listeners are notified before Save; a failed write is only logged, so the in-memory
            // rule still counts.
            RulesChanged?.Invoke();
            Save();
        }

        /// <summary>Elimina una regla de género por índice y persiste.</summary>
        public void RemoveGenreRule(int index)
        {
            // Out-of-range indexes are ignored without raising RulesChanged or saving.
            if (index < 0 || index >= GenreRules.Count) return;
            GenreRules.RemoveAt(index);
            RulesChanged?.Invoke();
            Save();
        }

        /// <summary>
        /// Genera la lista de PlaylistItem para todas las reglas de género.
        /// GenreRepeatRotation controla cuántas veces se repite el ciclo completo
        /// (e.g. 8 → Rock, Funny, Australian, Rock, Funny, Australian, …).
        /// </summary>
        public List<PlaylistItem> BuildQueueFromGenreRules()
        {
            var result = new List<PlaylistItem>();
            if (GenreRules.Count == 0) return result;

            var db    = new DatabaseService();
            var songs = db.GetAllSongs().ToList();

            // Rules are visited in list order within each cycle; with three rules of two songs
            // each and a rotation of 2, the result holds twelve items.
            for (int cycle = 0; cycle < Math.Max(1, GenreRepeatRotation); cycle++)
            {
                foreach (var rule in GenreRules)
                {
                    // Genre must match the whole string, ignoring case; songs with other genres
                    // are never picked for this rule.
                    var pool    = songs.Where(s => s.Genre.Equals(rule.Genre, StringComparison.OrdinalIgnoreCase));
                    // Two rules with the same genre share one rotation key, so the second
                    // continues from where the first stopped.
                    var picked  = PickSongsRotating($"genre:{rule.Genre}", pool, rule.Count, rule.Order);
                    result.AddRange(picked);
                }
            }

            return result;
        }

        public async Task AddFolderRuleAsync(FolderRule rule,
            Action<string>? onProgress = null)
        {
            // The folder is scanned into the library only if it exists; the rule itself is still
            // added either way.
            if (Directory.Exists(rule.Path))
            {
                onProgress?.Invoke($"Escaneando {Path.GetFileName(rule.Path)}...");
                var scanner  = new MediaScannerService();
                var collected = new List<Song>();
                // Every song the scanner reports is collected here, and nothing is written until
                // the scan has finished.
                scanner.SongFound += collected.Add;
                await scanner.ScanFolderAsync(rule.Path);

                if (collected.Count > 0)
                {
                    onProgress?.Invoke("Guardando en biblioteca...");
                    var db2          = new DatabaseService();
                    // The batch upsert runs on a pool thread so the awaiting caller is not blocked
                    // during the write.
                    await Task.Run(() => db2.UpsertSongBatch(collected));
                }
            }

            FolderRules.Add(rule);
            RulesChanged?.Invoke();
            Save();
        }

        /// <summary>Elimina una regla de carpeta por índice y persiste.</summary>
        public void RemoveFolderRule(int index)
        {
            if (index < 0 || index >= FolderRules.Count) return;
            FolderRules.RemoveAt(index);
            RulesChanged?.Invoke();
            Save();
        }

        /// <summary>Construye la cola a partir de las reglas de carpeta activas.</summary>
        public List<PlaylistItem> BuildQueueFromFolderRules()
        {
            var result = new List<PlaylistItem>();
            if (FolderRules.Count == 0) return result;

            var db    = new DatabaseService();
            var songs = db.GetAllSongs().ToList();

            foreach (var rule in FolderRules)
            {
                // The trailing separator keeps a rule for a folder named Rock from also matching a
                // sibling such as Rockabilly, while files in subfolders still match.
                var prefix = Path.EndsInDirectorySeparator(rule.Path) ? rule.Path : rule.Path + Path.DirectorySeparatorChar;
                var pool   = songs.Where(s => s.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                // CountPerFolder is how many songs this folder contributes on each build.
                var picked = PickSongsRotating($"folder:{rule.Path}", pool, rule.CountPerFolder, rule.Order);
                result.AddRange(picked);
            }

            return result;
        }

        /// <summary>
        /// Selecciona canciones usando el estado de rotación guardado por clave.
        /// Si la cola de estado no existe o está vacía se reabastece.
        /// </summary>
        private List<PlaylistItem> PickSongsRotating(string key, IEnumerable<Song> poolSource,
            int count, RotationOrder order)
        {
            // Negative counts are treated as zero, and zero or an empty pool yields an empty list
            // without touching the saved state.
            count = Math.Max(0, count);
            var pool = poolSource.ToList();
            if (count == 0 || pool.Count == 0) return new List<PlaylistItem>();

            // A saved queue that still has songs is resumed; otherwise a fresh one is built from
            // the current pool.
            if (!_rotationState.TryGetValue(key, out var queue) || queue.Count == 0)
                queue = ShuffleOrSort(pool, order);

            var picked = new List<Song>();
            while (picked.Count < count)
            {
                if (queue.Count == 0)
                {
                    var newQ = ShuffleOrSort(pool, order);
                    // When a refill would start with the song just picked, that head is moved to
                    // the back: with pool A, B, C, last pick C and new order C, A, B, the queue
                    // becomes A, B, C.
                    if (picked.Count > 0 && newQ.Count > 1 && newQ.Peek().FilePath == picked[^1].FilePath)
                        newQ.Enqueue(newQ.Dequeue());
                    queue = newQ;
                    if (queue.Count == 0) break;
                }
                picked.Add(queue.Dequeue());
            }

            // Whatever is left is kept for the next call; with five songs and a count of 2, the
            // first call takes two and leaves three queued.
            _rotationState[key] = queue;

            return picked.Select(s => new PlaylistItem
            {
                FilePath = s.FilePath,
                Title    = s.Title,
                Artist   = s.Artist,
                Duration = s.Duration,
            }).ToList();
        }

        private static Queue<Song> ShuffleOrSort(List<Song> pool, RotationOrder order)
        {
            // Alphabetical sorts by title ignoring case, RecentlyAdded puts the newest DateAdded
            // first, and any other value shuffles using a random sort key.
            var sorted = order switch
            {
                RotationOrder.Alphabetical   => pool.OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase),
                RotationOrder.RecentlyAdded  => pool.OrderByDescending(s => s.DateAdded),
                _                            => pool.OrderBy(_ => _rng.Next()),
            };
            return new Queue<Song>(sorted);
        }

        /// <summary>
        /// Comprueba si la cola del AutoDJ ha bajado del umbral y, si hay reglas
        /// autoMantenimiento, añade canciones automáticamente.
        /// </summary>
        private void CheckMaintain()
        {
            // Nothing happens while the AutoDJ engine is disabled.
            var engine = RadioEngineService.Instance.AutoDJ;
            if (!engine.IsEnabled) return;

            bool genreAdded  = false;
            bool folderAdded = false;

            // Genre and folder refills are checked independently; each needs its own flag, at
            // least one rule and the queue at or below its own threshold.
            if (GenreMaintainAuto && GenreRules.Count > 0 && engine.QueueCount <= GenreRefillThreshold)
            {
                var items = BuildQueueFromGenreRules();
                if (items.Count > 0) { engine.Append(items); genreAdded = true; }
            }

            // QueueCount is read again here, so items just appended by the genre refill count
            // toward the folder threshold.
            if (FolderMaintainAuto && FolderRules.Count > 0 && engine.QueueCount <= FolderRefillThreshold)
            {
                var items = BuildQueueFromFolderRules();
                if (items.Count > 0) { engine.Append(items); folderAdded = true; }
            }

            // AutoRefilled fires once per tick even when both rule sets added items.
            if (genreAdded || folderAdded)
                AutoRefilled?.Invoke();
        }

        /// <summary>
        /// Writes every rule list, flag and threshold as one JSON object, creating the folder
        /// first; any failure is logged and swallowed.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
                var data = new RulesData
                {
                    GenreRules           = GenreRules,
                    GenreRepeatRotation  = GenreRepeatRotation,
                    GenreMaintainAuto    = GenreMaintainAuto,
                    GenreRefillThreshold = GenreRefillThreshold,
                    FolderRules          = FolderRules,
                    FolderMaintainAuto   = FolderMaintainAuto,
                    FolderRefillThreshold = FolderRefillThreshold,
                };
                File.WriteAllText(SavePath, JsonSerializer.Serialize(data));
            }
            catch (Exception ex) { Log.Warning(ex, "AutoDjFolderService: no se pudo guardar {Path}", SavePath); }
        }

        /// <summary>
        /// Defaults match the service's own defaults, so properties missing from an older file load
        /// as 1 and 3 rather than 0.
        /// </summary>
        private sealed class RulesData
        {
            public List<GenreRule>? GenreRules   { get; set; }
            public int GenreRepeatRotation       { get; set; } = 1;
            public bool GenreMaintainAuto        { get; set; }
            public int GenreRefillThreshold      { get; set; } = 3;
            public List<FolderRule>? FolderRules { get; set; }
            public bool FolderMaintainAuto       { get; set; }
            public int FolderRefillThreshold     { get; set; } = 3;
        }

        private void Load()
        {
            if (!File.Exists(SavePath)) return;
            try
            {
                var json = File.ReadAllText(SavePath);
                var data = JsonSerializer.Deserialize<RulesData>(json);
                // A file holding JSON null leaves all current values unchanged.
                if (data is null) return;

                GenreRules           = data.GenreRules  ?? new();
                FolderRules          = data.FolderRules ?? new();
                // Folder rules whose directory no longer exists are dropped at load time and
                // disappear from the file on the next Save.
                FolderRules          = FolderRules.Where(r => Directory.Exists(r.Path)).ToList();
                GenreRepeatRotation  = data.GenreRepeatRotation;
                GenreMaintainAuto    = data.GenreMaintainAuto;
                GenreRefillThreshold = data.GenreRefillThreshold;
                FolderMaintainAuto   = data.FolderMaintainAuto;
                FolderRefillThreshold = data.FolderRefillThreshold;
            }
            catch (Exception ex) { Log.Warning(ex, "AutoDjFolderService: no se pudo leer {Path}", SavePath); }
        }
    }
}
