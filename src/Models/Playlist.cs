/*
 * A named track list that gets a fresh id and creation time.
 */
namespace StreamBoss.Models;

public class Playlist
{
    public string Name { get; set; } = "Sin nombre";
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Only a count of 1 drops the plural: 0 gives "0 pistas".
    /// </summary>
    public string CountLabel => $"{Items.Count} pista{(Items.Count == 1 ? "" : "s")}";
    public List<PlaylistItem> Items { get; set; } = new();
    public DateTime Created { get; set; } = DateTime.Now;
}
