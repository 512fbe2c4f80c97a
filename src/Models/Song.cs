/*
 * Library metadata for one audio file: tags, technical format data, play count, tempo and key,
 * plus formatted duration and size strings.
 */
namespace StreamBoss.Models;

public class Song
{
    public int Id { get; set; }
    public string Title { get; set; } = "Sin título";
    public string Artist { get; set; } = "Artista desconocido";
    public string Album { get; set; } = "";
    public string Genre { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Bitrate { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public TimeSpan Duration { get; set; }
    public long FileSize { get; set; }
    public string Format { get; set; } = "";
    public string? CoverArtPath { get; set; }
    public DateTime DateAdded { get; set; } = DateTime.Now;
    public int PlayCount { get; set; }
    public double? Bpm { get; set; }
    public string? Key { get; set; }          // tonalidad, ej 3A
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Under an hour gives m:ss, e.g. 3:45; an hour or more gives h:mm:ss.
    /// </summary>
    public string DurationDisplay =>
        Duration.TotalHours >= 1
            ? Duration.ToString(@"h\:mm\:ss")
            : Duration.ToString(@"m\:ss");

    /// <summary>
    /// Above exactly 1 MiB shows megabytes with one decimal, e.g. 3145728 bytes gives 3.0 MB;
    /// otherwise whole kilobytes, so 1048576 bytes gives 1024 KB.
    /// </summary>
    public string FileSizeDisplay =>
        FileSize > 1024 * 1024
            ? $"{FileSize / (1024.0 * 1024.0):F1} MB"
            : $"{FileSize / 1024.0:F0} KB";
}
