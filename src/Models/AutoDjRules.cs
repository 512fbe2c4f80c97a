using StreamBoss.Services;

namespace StreamBoss.Models;

/// <summary>Regla del AutoDJ: N canciones de un género.</summary>
public class GenreRule
{
    public string Genre { get; set; } = "";
    /// <summary>
    /// Defaults to 1, not 0, so a new rule asks for at least one song.
    /// </summary>
    public int Count { get; set; } = 1;
    public RotationOrder Order { get; set; }
}

/// <summary>Regla del AutoDJ: N canciones de una carpeta.</summary>
public class FolderRule
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Defaults to 1, not 0, like GenreRule.Count.
    /// </summary>
    public int CountPerFolder { get; set; } = 1;
    public RotationOrder Order { get; set; }
}
