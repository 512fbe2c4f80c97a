using StreamBoss.Services;
using StreamBoss.Services.Audio;

namespace StreamBoss.Models;

/// <summary>
/// Cómo decide el scheduler cuándo disparar un batch de anuncios.
///   - CadaNMinutos: timer wall-clock
///   - CadaNCanciones: contador de temas reproducidos
/// </summary>
public enum AdActivationMode
{
    /// <summary>
    /// Values are explicit, so reordering the members does not change their numbers.
    /// </summary>
    CadaNMinutos  = 0,
    CadaNCanciones = 1,
}

/// <summary>
/// Un batch de anuncios del Plan.
///   - Activation es una decisión binaria: por tiempo o por canciones.
///   - SpotsPerBatch spots se reproducen secuencialmente cada disparo.
/// </summary>
public sealed class AdBatchItem
{
    /// <summary>
    /// Name and FolderPath start empty, never null, on a new instance.
    /// </summary>
    public string Name       { get; set; } = "";
    public string FolderPath { get; set; } = "";

    // ── Modo de disparo ──────────────────────────────────────────────────
    public AdActivationMode ActivationMode { get; set; } = AdActivationMode.CadaNMinutos;

    /// <summary>
    /// Orden de reproducción dentro de la carpeta del batch.
    /// </summary>
    public RotationOrder Order { get; set; } = RotationOrder.RandomNoRepeat;

    /// <summary>
    /// Cada N minutos. Solo aplica cuando ActivationMode = CadaNMinutos.
    /// </summary>
    public int IntervalMinutes { get; set; } = 20;

    /// <summary>
    /// Cada N canciones reproducidas. Solo aplica cuando ActivationMode = CadaNCanciones.
    /// </summary>
    public int IntervalSongs { get; set; } = 5;

    /// <summary>
    /// Cantidad de spots que se reproducen secuencialmente al disparar el batch.
    /// </summary>
    public int SpotsPerBatch { get; set; } = 6;

    /// <summary>
    /// Ventana válida para los spots de este batch (hora del día).
    /// </summary>
    public TimeSpan TimeStart { get; set; } = new TimeSpan(6, 0, 0);
    /// <summary>
    /// The default window runs from 06:00 to 22:00.
    /// </summary>
    public TimeSpan TimeEnd   { get; set; } = new TimeSpan(22, 0, 0);

    /// <summary>Toggle on/off del batch.</summary>
    public bool Active { get; set; } = true;

    /// <summary>
    /// Días de la semana en que el batch está habilitado. Index 0=Lun … 6=Dom.
    /// </summary>
    public bool[] Days { get; set; } = new bool[7];

    // ── Estado runtime ────────────────────────────────────────────────────
    public DateTime? LastTriggeredAt;
    /// <summary>
    /// Runtime state is kept in plain fields, not properties. The song counter only matters in
    /// CadaNCanciones mode. LastTriggeredAt starts null.
    /// </summary>
    public int SongsSinceLastTrigger;
}
