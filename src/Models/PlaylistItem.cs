/*
 * One playlist track: file path, tags, duration and a video flag.
 */
namespace StreamBoss.Models;

public class PlaylistItem
{
    public string FilePath { get; set; } = "";
    public string Title    { get; set; } = "";
    public string Artist   { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public bool IsVideo { get; set; }
    /// <summary>
    /// An hour or more shows hours, so 1:05:09; shorter gives 4:07.
    /// </summary>
    public string DurationDisplay => Duration.TotalHours >= 1
        ? Duration.ToString(@"h\:mm\:ss")
        : Duration.ToString(@"m\:ss");
}
