/*
 * Holds one connected stream listener for display: address, country, player, stream format and
 * bitrate, plus connection time shown as readable text.
 */
namespace StreamBoss.Models;

public class Listener
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string IpAddress { get; set; } = "";
    public string Country { get; set; } = "";
    public string CountryFlag { get; set; } = "🌐";
    public string PlayerApp { get; set; } = "StreamBoss";
    public string StreamType { get; set; } = "MP3";
    public int Bitrate { get; set; } = 128;
    public DateTime ConnectedAt { get; set; } = DateTime.Now;
    public TimeSpan ConnectedFor { get; set; }

    /// <summary>
    /// One hour or more shows hours and minutes (1:05:30 → "1h 05m"); under an hour shows minutes
    /// and seconds (4:07 → "04m 07s").
    /// </summary>
    public string ConnectedForDisplay =>
        ConnectedFor.TotalHours >= 1
            ? ConnectedFor.ToString(@"h\h\ mm\m")
            : ConnectedFor.ToString(@"mm\m\ ss\s");
}
