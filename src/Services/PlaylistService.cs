using System.IO;
using System.Text.Json;
using StreamBoss.Models;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Gestión de playlists. Persiste en %AppData%/StreamBoss/playlists.json.
/// </summary>
public sealed class PlaylistService
{
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "playlists.json");

    /// <summary>
    /// Replaced wholesale by Load, including with an empty list when the file is corrupt.
    /// </summary>
    private List<Playlist> _playlists = new();

    public static event Action? PlaylistsChanged;

    // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
    public static readonly PlaylistService Instance = new();

    private PlaylistService()
    {
        Load();
    }

    /// <summary>
    /// A read-only wrapper over the live list, so it shows later changes. The Playlist objects in
    /// it can still be changed.
    /// </summary>
    public IReadOnlyList<Playlist> GetAll() => _playlists.AsReadOnly();

    /// <summary>
    /// Names are not checked for uniqueness.
    /// </summary>
    public Playlist Create(string name)
    {
        var p = new Playlist { Name = name };
        _playlists.Add(p);
        Save();
        PlaylistsChanged?.Invoke();
        return p;
    }

    public void Delete(Guid id)
    {
        _playlists.RemoveAll(p => p.Id == id);
        Save();
        PlaylistsChanged?.Invoke();
    }

    public void Rename(Guid id, string name)
    {
        var p = _playlists.FirstOrDefault(p => p.Id == id);
        if (p == null) return;
        p.Name = name;
        Save();
        PlaylistsChanged?.Invoke();
    }

    /// <summary>
    /// A path already present (case-insensitive) or an unknown playlist is silently ignored, with
    /// no save and no event.
    /// </summary>
    public void AddItem(Guid playlistId, PlaylistItem item)
    {
        var p = _playlists.FirstOrDefault(p => p.Id == playlistId);
        if (p == null) return;
        // Evitar duplicados por FilePath
        if (p.Items.Any(i => i.FilePath.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase))) return;
        p.Items.Add(item);
        Save();
        PlaylistsChanged?.Invoke();
    }

    public void RemoveItem(Guid playlistId, int index)
    {
        var p = _playlists.FirstOrDefault(p => p.Id == playlistId);
        if (p == null || index < 0 || index >= p.Items.Count) return;
        p.Items.RemoveAt(index);
        Save();
        PlaylistsChanged?.Invoke();
    }

    /// <summary>
    /// Both indexes are checked against the count before removal, and newIndex is the final
    /// position: moving 0 to 2 in [a,b,c] gives [b,c,a].
    /// </summary>
    public void MoveItem(Guid playlistId, int index, int newIndex)
    {
        var p = _playlists.FirstOrDefault(p => p.Id == playlistId);
        if (p == null || index < 0 || index >= p.Items.Count || newIndex < 0 || newIndex >= p.Items.Count) return;
        var item = p.Items[index];
        p.Items.RemoveAt(index);
        p.Items.Insert(newIndex, item);
        Save();
        PlaylistsChanged?.Invoke();
    }

    public Playlist? GetById(Guid id) => _playlists.FirstOrDefault(p => p.Id == id);

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(SavePath)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_playlists, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SavePath, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PlaylistService: fallo guardando {Path}", SavePath);
        }
    }

    /// <summary>
    /// A missing file keeps the empty list. A corrupt one is logged and replaced by an empty list,
    /// which the next Save writes over the file.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(SavePath)) return;
            var json = File.ReadAllText(SavePath);
            _playlists = JsonSerializer.Deserialize<List<Playlist>>(json) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PlaylistService: fallo cargando {Path}", SavePath);
            _playlists = new();
        }
    }
}
