using StreamBoss.Services;

namespace StreamBoss.Models;

/// <summary>
/// Un bloque musical del Plan: carpeta de música con hora de inicio y días.
/// </summary>
public sealed class MusicBlockItem
{
    public string   Name       { get; set; } = "";
    public string   FolderPath { get; set; } = "";

    /// <summary>Orden de reproducción dentro de la carpeta del bloque.</summary>
    public RotationOrder Order { get; set; }

    /// <summary>
    /// Only a start time is kept. Order above has no initializer, so it falls to RandomNoRepeat
    /// (0).
    /// </summary>
    public TimeSpan StartTime  { get; set; } = new TimeSpan(8, 0, 0);
    /// <summary>
    /// All seven days start false.
    /// </summary>
    public bool[]   Days       { get; set; } = new bool[7];
    public bool     Active     { get; set; } = true;

    // ── Estado runtime ────────────────────────────────────────────────────
    public DateTime? LastTriggeredAt;
}
