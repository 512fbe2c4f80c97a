/*
 * Imports M3U/M3U8 playlists into an in-memory collection of M3UList objects, lets callers mark
 * entries as favorites or remove lists, and persists the whole collection as JSON in application
 * data. Import parses the file line by line, replaces any list already imported from the same
 * path, saves, and raises ListsChanged. ToggleFavorite and Remove follow the same save-then-notify
 * order. The All* properties gather entries across every list by the Type that parsing guessed
 * from each group name.
 */
using System.IO;
using System.Text.Json;
using StreamBoss.Models;

namespace StreamBoss.Services;

/// <summary>
/// Lee y administra listas M3U/M3U8 (playlists de streaming IPTV).
/// Permite organizar listas por tópicos (Live, Series, Películas, etc.).
/// Panel M3U.
/// </summary>
public sealed class M3UService
{
    public static readonly M3UService Instance = new();

    /// <summary>A diferencia del panel Local (que solo escucha la MediaLibrary única),
    /// el Reproductor M3U puede importar listas nuevas en cualquier momento y espera este
    /// evento para refrescar su panel izquierdo.</summary>
    public static event Action? ListsChanged;

    private readonly string _file;
    private readonly List<M3UList> _lists;

    public IReadOnlyList<M3UList> Lists => _lists;
    /// <summary>
    /// Re-evaluated on every enumeration, so they reflect the current lists without caching.
    /// </summary>
    public IEnumerable<M3UEntry>  AllLive   => _lists.SelectMany(l => l.Entries).Where(e => e.Type == "Live");
    public IEnumerable<M3UEntry>  AllSeries => _lists.SelectMany(l => l.Entries).Where(e => e.Type == "Series");
    public IEnumerable<M3UEntry>  AllMovies => _lists.SelectMany(l => l.Entries).Where(e => e.Type == "Movie");
    public IEnumerable<M3UEntry>  AllFavs   => _lists.SelectMany(l => l.Entries).Where(e => e.IsFavorite);

    private M3UService()
    {
        _file  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamBoss", "m3u_lists.json");
        _lists = Load();
    }

    public M3UList Import(string path)
    {
        var list = new M3UList
        {
            Name    = Path.GetFileNameWithoutExtension(path),
            FilePath= path,
            Entries = Parse(path)
        };
        // Exact, case-sensitive path comparison: re-importing the same file replaces the earlier
        // list instead of adding a duplicate.
        _lists.RemoveAll(l => l.FilePath == path);
        _lists.Add(list);
        Save();
        ListsChanged?.Invoke();
        return list;
    }

    public void ToggleFavorite(string url)
    {
        foreach (var l in _lists)
        {
            // Only the first entry with this URL in each list is flipped, and each list is flipped
            // independently, so the same URL in several lists changes state in each of them.
            var e = l.Entries.FirstOrDefault(e => e.Url == url);
            if (e != null) e.IsFavorite = !e.IsFavorite;
        }
        Save();
        ListsChanged?.Invoke();
    }

    public void Remove(Guid id)
    {
        _lists.RemoveAll(l => l.Id == id);
        Save();
        ListsChanged?.Invoke();
    }

    private static List<M3UEntry> Parse(string path)
    {
        var entries = new List<M3UEntry>();
        // Metadata from the latest #EXTINF line, held until the next URL line consumes it.
        string? currentTitle = null, currentGroup = null, currentLogo = null;

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // Example: '#EXTINF:-1 tvg-logo="l.png" group-title="Movies",My Film' gives title
                // 'My Film', group 'Movies' and logo 'l.png'; the group then makes the entry a
                // Movie.
                var comma = line.LastIndexOf(',');
                currentTitle = comma >= 0 ? line[(comma + 1)..].Trim() : "";
                currentGroup = Attr(line, "group-title") ?? "";
                currentLogo  = Attr(line, "tvg-logo")    ?? "";
            }
            else if (!line.StartsWith('#') && !string.IsNullOrWhiteSpace(line))
            {
                entries.Add(new M3UEntry
                {
                    Title    = !string.IsNullOrWhiteSpace(currentTitle) ? currentTitle : Path.GetFileNameWithoutExtension(line),
                    Url      = ResolveEntry(path, line),
                    Group    = currentGroup ?? "",
                    Type     = GuessType(currentGroup ?? ""),
                    LogoUrl  = currentLogo ?? ""
                });
                // Cleared so a URL line without its own #EXTINF falls back to its file name and an
                // empty group, which GuessType maps to Live.
                currentLogo = currentGroup = currentTitle = null;
            }
        }
        return entries;
    }

    /// <summary>Una URL o ruta absoluta queda igual; una ruta relativa se resuelve desde la carpeta de la lista.</summary>
    public static string ResolveEntry(string listPath, string line) =>
        line.Contains("://") || Path.IsPathRooted(line)
            ? line
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(listPath) ?? string.Empty, line));

    private static string? Attr(string line, string key)
    {
        // Case-insensitive search for key="; adding key.Length + 2 steps over the equals sign and
        // opening quote, so for group-title (11 characters) the value starts 13 characters after
        // the match. An empty or unterminated value returns null.
        var idx = line.IndexOf($"{key}=\"", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        idx += key.Length + 2;
        var end = line.IndexOf('"', idx);
        return end > idx ? line[idx..end] : null;
    }

    private static string GuessType(string group)
    {
        var g = group.ToLower();
        // Checked in order, so a group such as 'Movie Series' that matches both lists becomes
        // Movie; a group matching neither, including an empty one, is Live.
        if (g.Contains("movie") || g.Contains("pelicul") || g.Contains("film") || g.Contains("cine") || g.Contains("vod") || g.Contains("movie")) return "Movie";
        if (g.Contains("series") || g.Contains("serie") || g.Contains("temporad") || g.Contains("show") || g.Contains("episod")) return "Series";
        return "Live";
    }

    private List<M3UList> Load()
    {
        // A missing, unreadable or null JSON file gives an empty collection instead of failing the
        // singleton's construction.
        try { if (File.Exists(_file)) return JsonSerializer.Deserialize<List<M3UList>>(File.ReadAllText(_file)) ?? []; }
        catch (Exception ex) { Serilog.Log.Warning(ex, "M3UService: fallo cargando {Path}", _file); }
        return [];
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // The entire collection is rewritten after each change.
            File.WriteAllText(_file, JsonSerializer.Serialize(_lists, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "M3UService: fallo guardando {Path}", _file);
        }
    }
}
