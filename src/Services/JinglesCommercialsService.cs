/*
 * Keeps the jingle and commercial lists for the single shared instance and builds them from disk
 * when that instance is created. Load combines jingles saved in jingles_spots.json, extra jingles
 * listed in jingles.json and a copy of the commercial scheduler's spots. Only the saved jingles
 * are tracked as native, and SaveNative writes them back along with per-path schedules. Every add,
 * remove or schedule change saves at once, and adds, removes and reloads raise Changed.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Target defaults to "Both", and jingles built in this class always keep that default.
/// </summary>
public record MediaClip(string Title, string Path, string Target = "Both");

public class JingleScheduleInfo
{
    public JingleMode         Mode          { get; set; }
    public JingleScheduleType ScheduleType  { get; set; }
    public int                ScheduleValue { get; set; } = 5;
}

// Comerciales viene del CommercialsScheduler.
public class JinglesCommercialsService
{
    private static readonly string SavePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "jingles_spots.json");

    private static readonly string JinglesPadPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "jingles.json");

    public static readonly JinglesCommercialsService Instance = new();

    public List<MediaClip> Jingles { get; private set; } = new();
    public List<MediaClip> Comerciales { get; private set; } = new();

    // Rutas que son jingles NATIVOS del archivo jingles_spots.json (incluye todos los modos).
    private readonly HashSet<string> _nativeJinglePaths = new(StringComparer.OrdinalIgnoreCase);

    // Scheduling por jingle (path → schedule). Mantengo expuesto para el UI.
    private readonly Dictionary<string, JingleScheduleInfo> _schedules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loading happens on first use of Instance, which also reads the commercial scheduler's
    /// instance.
    /// </summary>
    private JinglesCommercialsService() { Load(); }

    public event Action? Changed;
    /// <summary>
    /// A path without a saved entry gets a new default object that is not stored, so changing that
    /// object has no effect until it is passed to SetSchedule.
    /// </summary>
    public JingleScheduleInfo GetSchedule(string path) =>
        _schedules.TryGetValue(path, out var v) ? v : new JingleScheduleInfo();

    /// <summary>
    /// Saves right away but raises no Changed event.
    /// </summary>
    public void SetSchedule(string path, JingleScheduleInfo info)
    {
        _schedules[path] = info;
        SaveNative();
    }

    public void Reload() { Load(); Changed?.Invoke(); }

    public void AddJingle(string path)
    {
        // Duplicates are checked ignoring case, and a path already present, even one from
        // jingles.json, is left unchanged and not marked native. The title is the file name
        // without its extension, so ".../intro.mp3" gives "intro".
        if (Jingles.Any(j => j.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return;
        Jingles.Add(new MediaClip(System.IO.Path.GetFileNameWithoutExtension(path), path));
        _nativeJinglePaths.Add(path);
        SaveNative();
        Changed?.Invoke();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. A jingle that came from jingles.json is removed only until
    /// the next Load, which adds it back from that file.
    /// </summary>
    public void RemoveJingle(int idx)
    {
        if (idx < 0 || idx >= Jingles.Count) return;
        var path = Jingles[idx].Path;
        _nativeJinglePaths.Remove(path);
        _schedules.Remove(path);
        Jingles.RemoveAt(idx);
        SaveNative();
        Changed?.Invoke();
    }

    /// <summary>
    /// Only native jingles are written, so entries from jingles.json are not copied into this file.
    /// The property names Jingles and Schedules are the ones Load reads. Write failures are logged
    /// and swallowed.
    /// </summary>
    private void SaveNative()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = new
            {
                Jingles   = Jingles.Where(j => _nativeJinglePaths.Contains(j.Path)).ToList(),
                Schedules = _schedules
            };
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data));
        }
        catch (Exception ex) { Log.Warning(ex, "Jingles/Comerciales: no se pudo guardar {Path}", SavePath); }
    }

    private void Load()
    {
        // Everything is cleared first, so Reload rebuilds the lists rather than appending to them.
        Jingles.Clear();
        Comerciales.Clear();
        _nativeJinglePaths.Clear();
        _schedules.Clear();

        if (File.Exists(SavePath))
        {
            try
            {
                var doc = JsonDocument.Parse(File.ReadAllText(SavePath));
                if (doc.RootElement.TryGetProperty("Jingles", out var jEl))
                    foreach (var j in JsonSerializer.Deserialize<List<MediaClip>>(jEl) ?? new())
                    {
                        Jingles.Add(j);
                        _nativeJinglePaths.Add(j.Path);
                    }
                if (doc.RootElement.TryGetProperty("Schedules", out var sEl))
                {
                    // Entries are copied one by one into _schedules so lookups keep ignoring case,
                    // which a freshly deserialized dictionary would not do.
                    var sch = JsonSerializer.Deserialize<Dictionary<string, JingleScheduleInfo>>(sEl.GetRawText());
                    if (sch != null) foreach (var kvp in sch) _schedules[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Jingles/Comerciales: no se pudo leer {Path}", SavePath); }
        }

        // Jingles PAD curados: se agregan (idempotente) y quedan visibles/asignables en esta pestaña.
        if (File.Exists(JinglesPadPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(JinglesPadPath));
                // Banks is read as an array of arrays of paths. Non-string items, empty paths and
                // paths to files that do not exist are skipped.
                if (doc.RootElement.TryGetProperty("Banks", out var banks))
                    foreach (var bank in banks.EnumerateArray())
                        foreach (var it in bank.EnumerateArray())
                        {
                            if (it.ValueKind != JsonValueKind.String) continue;
                            var path = it.GetString();
                            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                            if (!Jingles.Any(j => j.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                                Jingles.Add(new MediaClip(System.IO.Path.GetFileNameWithoutExtension(path), path));
                        }
            }
            catch (Exception ex) { Log.Warning(ex, "Jingles/Comerciales: no se pudo leer {Path}", JinglesPadPath); }
        }

        // Comerciales is a snapshot of the scheduler's spots at load time, so later scheduler
        // changes appear only after Reload.
        foreach (var s in CommercialsSchedulerService.Instance.Spots)
            Comerciales.Add(new MediaClip(s.Name, s.Path, s.Target));
    }
}
