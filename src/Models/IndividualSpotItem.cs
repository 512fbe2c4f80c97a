using StreamBoss.Services.Audio;

namespace StreamBoss.Models;

/// <summary>
/// Un spot individual dentro de la cola manual del Plan.
/// </summary>
public sealed class IndividualSpotItem
{
    public string   Name        { get; set; } = "";
    public string   AudioPath   { get; set; } = "";
    public TimeSpan Time        { get; set; } = new TimeSpan(8, 0, 0);
    public bool     Active      { get; set; } = true;
    /// <summary>
    /// All seven days start false, so the spot has no enabled day until one is set.
    /// </summary>
    public bool[]   Days        { get; set; } = new bool[7];

    // ── Estado runtime ────────────────────────────────────────────────────
    public DateTime? LastTriggeredAt;
}
