/*
 * Library metadata for one video file, defaulting to 1080p, with the same formatted duration and
 * size strings as the audio tracks.
 */
namespace StreamBoss.Models;

public class VideoFile
{
    public int Id { get; set; }
    public string Title { get; set; } = "Sin título";
    public string FilePath { get; set; } = "";
    public string Format { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public long FileSize { get; set; }
    public int Bitrate { get; set; }
    public string Resolution { get; set; } = "1080p";
    public string? ThumbnailPath { get; set; }
    public DateTime DateAdded { get; set; } = DateTime.Now;

    public string DurationDisplay =>
        Duration.TotalHours >= 1
            ? Duration.ToString(@"h\:mm\:ss")
            : Duration.ToString(@"m\:ss");

    /// <summary>
    /// Up to 1 MiB sizes read in whole kilobytes, e.g. 512000 bytes gives 500 KB; larger sizes read
    /// in megabytes.
    /// </summary>
    public string FileSizeDisplay =>
        FileSize > 1024 * 1024
            ? $"{FileSize / (1024.0 * 1024.0):F1} MB"
            : $"{FileSize / 1024.0:F0} KB";
}
