namespace StreamBoss.Models;

/// <summary>
/// Parte del Plan: liners que entran cada N canciones.
/// </summary>
public sealed class LinerConfig
{
    /// <summary>
    /// Active defaults to false, so liners start disabled.
    /// </summary>
    public bool   Active     { get; set; }
    public string FolderPath { get; set; } = "";

    /// <summary>Cada cuántos temas musicales entra un liner.</summary>
    public int EveryNSongs { get; set; } = 3;

    /// <summary>Volumen del liner (0.0–1.0).</summary>
    public double LinerVolume { get; set; } = 1.0;

    /// <summary>Porcentaje al que baja la música mientras suena el liner.</summary>
    public int DuckToPercent { get; set; } = 25;

    // Estado runtime
    public int SongsSinceLastTrigger;
    /// <summary>
    /// Both fields start null until a liner has played.
    /// </summary>
    public string? LastPlayedName;
    public DateTime? LastPlayedAt;
}
