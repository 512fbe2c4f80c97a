/*
 * Describes one listener request and derives its display text from the fields.
 */
namespace StreamBoss.Services;

/// <summary>
/// Una petición de canción de un oyente.
/// Estados posibles: "pending", "done", "skip".
/// </summary>
public sealed record SongRequest(
    long Id,
    string Title,
    string Artist,
    string Album,
    string Ip,
    DateTime RequestedAt,
    string Status)
{
    /// <summary>
    /// A blank or whitespace artist shows the title alone.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Artist)
        ? Title
        : $"{Title} — {Artist}";

    public string AgoText
    {
        get
        {
            var span = DateTime.Now - RequestedAt;
            // Checks the smallest unit first, so a request from 90 minutes ago reads "hace 1 h".
            // From 24 hours on, it shows the day and time instead.
            if (span.TotalMinutes < 1) return "ahora";
            if (span.TotalMinutes < 60) return $"hace {(int)span.TotalMinutes} min";
            if (span.TotalHours < 24) return $"hace {(int)span.TotalHours} h";
            return RequestedAt.ToString("dd/MM HH:mm");
        }
    }
}
