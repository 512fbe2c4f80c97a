/*
 * Keeps a newest-first list of played items in one shared static instance. Add stamps each entry
 * with local time and inserts it under a lock, then raises EntryAdded; Entries hands out a copy.
 */
namespace StreamBoss.Services;

/// <summary>
/// Historial de lo que ha sonado esta sesión.
/// Máximo 200 entradas, las más recientes al principio.
/// </summary>
public sealed class PlaybackHistoryService
{
    public static readonly PlaybackHistoryService Instance = new();

    private const int MaxEntries = 200;

    private readonly List<HistoryEntry> _entries = new();
    private readonly object _lock = new();

    private PlaybackHistoryService()
    {
    }

    public event Action<HistoryEntry>? EntryAdded;

    public IReadOnlyList<HistoryEntry> Entries
    {
        // Copies under the lock so callers can enumerate without holding it.
        get { lock (_lock) return _entries.ToList(); }
    }

    public void Add(string title, string source, string duration, string filePath = "")
    {
        var entry = new HistoryEntry(DateTime.Now, title, source, duration, filePath);
        lock (_lock)
        {
            _entries.Insert(0, entry);
            // Entries arrive one at a time, so dropping the oldest once caps the list at 200.
            if (_entries.Count > MaxEntries)
                _entries.RemoveAt(_entries.Count - 1);
        }
        // Raised after the lock is released, so a slow handler never holds it.
        EntryAdded?.Invoke(entry);
    }

    public record HistoryEntry(
        DateTime Timestamp,
        string Title,
        string Source,
        string Duration,
        // Ruta del archivo reproducido.
        string FilePath);
}
