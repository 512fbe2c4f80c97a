namespace StreamBoss.Models;

/// <summary>Una entrada de una lista M3U / IPTV.</summary>
public class M3UEntry
{
    public string Title   { get; set; } = "";
    public string Url     { get; set; } = "";
    public string Group   { get; set; } = "";
    public string LogoUrl { get; set; } = "";
    /// <summary>
    /// Defaults to "Live" when a value is not set.
    /// </summary>
    public string Type    { get; set; } = "Live";   // "Live", "Movie" o "Series"
    public bool IsFavorite { get; set; }
}
