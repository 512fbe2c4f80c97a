namespace StreamBoss.Models;

/// <summary>
/// Contenedor de una lista M3U importada.
/// Cada importacion crea una instancia con su archivo y sus entradas,
/// de modo que el operador pueda tener multiples listas.
/// </summary>
public class M3UList
{
    public Guid   Id       { get; set; } = Guid.NewGuid();
    public string Name     { get; set; } = "";
    public string FilePath { get; set; } = "";
    public DateTime Imported { get; set; } = DateTime.Now;

    // Entradas de la lista
    public List<M3UEntry> Entries { get; set; } = new();

    // Estadisticas calculadas a partir de las entradas
    public int LiveCount   => Entries.Count(e => e.Type == "Live");
    public int SeriesCount => Entries.Count(e => e.Type == "Series");
    public int MovieCount  => Entries.Count(e => e.Type == "Movie");
}
