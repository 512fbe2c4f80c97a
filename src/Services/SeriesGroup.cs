/*
 * Groups M3U entries under one show name and exposes the episode count, a short count label and
 * the first episode.
 */
using StreamBoss.Models;

namespace StreamBoss.Services;

public class SeriesGroup
{
    public string ShowName { get; set; } = "";
    public List<M3UEntry> Episodes { get; set; } = new();
    public int EpisodeCount => Episodes.Count;
    public string EpisodeText => Episodes.Count == 1 ? "1 ep." : $"{Episodes.Count} ep.";
    public M3UEntry? First => Episodes.FirstOrDefault();
}
