namespace StreamBoss.Models;

/// <summary>
/// Capa de imagen superpuesta en el modo TV/stream. Posición y tamaño se
/// expresan como fracción del contenedor (0.0 a 1.0).
/// </summary>
public sealed class TvImageLayer
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Imagen";
    public string FilePath { get; set; } = "";
    /// <summary>
    /// By default the layer sits 2% in from the top-left corner and spans 20% of the container each
    /// way.
    /// </summary>
    public double X { get; set; } = 0.02;
    public double Y { get; set; } = 0.02;
    public double Width { get; set; } = 0.2;
    public double Height { get; set; } = 0.2;
    public double Opacity { get; set; } = 1.0;
    public bool Visible { get; set; } = true;
}
