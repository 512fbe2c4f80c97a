using StreamBoss.Services;

namespace StreamBoss.Models;

/// <summary>
/// Enums del módulo de Elementos de Paso del Plan.
///
/// RotationElementType: clasificación funcional del elemento.
/// RotationPosition   : posición relativa en la rotación.
/// RotationTransition : tipo de transición musical al ejecutar el elemento.
/// </summary>
public enum RotationElementType
{
    /// <summary>
    /// Values are explicit, so each member keeps its number if members are reordered or added.
    /// </summary>
    Separador = 0,
    Ligador   = 1,
    Jingle    = 2,
    Otro      = 3,
}

/// <summary>
/// Only two placements exist: before the next song or after the current one.
/// </summary>
public enum RotationPosition
{
    AntesDelProximoTema = 0,
    DespuesDelTemaActual = 1,
}

public enum RotationTransition
{
    CorteDirecto    = 0,
    SuaveConCrossfade = 1,
}

/// <summary>
/// Un elemento de paso (separador/ligador/jingle/etc) dentro de la rotación.
/// </summary>
public sealed class RotationElementItem
{
    public string Name        { get; set; } = "";
    public string FolderPath  { get; set; } = "";

    public RotationElementType Type     { get; set; } = RotationElementType.Separador;
    /// <summary>
    /// With these defaults, a new element is a separator played before the next song.
    /// </summary>
    public RotationPosition    Position { get; set; } = RotationPosition.AntesDelProximoTema;

    /// <summary>Orden de reproducción dentro de la carpeta del elemento.</summary>
    public RotationOrder Order { get; set; } = RotationOrder.RandomNoRepeat;

    /// <summary>Cada cuántos temas musicales entra este elemento.</summary>
    public int EveryNSongs { get; set; } = 3;

    /// <summary>
    /// Volumen del elemento como porcentaje del output master (0.0–1.0).
    /// </summary>
    public double Volume { get; set; } = 1.0;

    /// <summary>Transición al ejecutar el elemento. Default: SuaveConCrossfade.</summary>
    public RotationTransition Transition { get; set; } = RotationTransition.SuaveConCrossfade;

    public bool Active { get; set; } = true;

    // Ventana horaria del elemento.
    public TimeSpan TimeStart { get; set; } = new TimeSpan(0, 0, 0);
    /// <summary>
    /// The default window spans 00:00 to 23:59, one minute short of a full day.
    /// </summary>
    public TimeSpan TimeEnd   { get; set; } = new TimeSpan(23, 59, 0);
    /// <summary>
    /// All seven days start false, so the element has no enabled day until one is set.
    /// </summary>
    public bool[] Days { get; set; } = new bool[7];   // index 0=Lun, 6=Dom

    // ── Estado runtime (no se persiste) ─────────────────────────────────
    public int SongsSinceLastTrigger;
}
