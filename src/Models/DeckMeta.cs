namespace StreamBoss.Models;

/// <summary>Metadatos de la pista cargada en un deck.</summary>
public class DeckMeta
{
    public string Title    { get; set; } = "";
    /// <summary>
    /// Bpm and Key default to a dash rather than an empty string.
    /// </summary>
    public string Bpm      { get; set; } = "—";
    public string Key      { get; set; } = "—";
    public string FilePath { get; set; } = "";
}
