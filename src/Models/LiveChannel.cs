namespace StreamBoss.Models;

/// <summary>
/// Canal de TV o Radio en vivo disponible para entregar a la cola de programación.
/// StreamUrl puede ser HLS (.m3u8), MPEG-DASH, RTMP, RTP o UDP.
/// </summary>
public class LiveChannel
{
    /// <summary>
    /// Id is 0 until something assigns it, and nothing here makes it unique.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "📺";          // emoji placeholder
    public string LogoUrl { get; set; } = "";          // URL del logotipo real
    public string StreamUrl { get; set; } = "";        // M3U8, RTMP, RTP, UDP o HTTP directo
    /// <summary>
    /// Category is a free-form string, so values other than "TV" and "Radio" are not rejected here.
    /// </summary>
    public string Category { get; set; } = "TV";       // "TV" o "Radio"
    public string CurrentProgram { get; set; } = "";   // programa actual
    public string Frequency { get; set; } = "";        // 98.1 FM, 93.3 TV, etc.
    public bool IsOnAir { get; set; } = false;
    public int Viewers { get; set; }                   // espectadores del stream
}
