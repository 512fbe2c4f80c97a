namespace StreamBoss.Models;

/// <summary>Un oyente conectado al servidor (admin/listclients).</summary>
public record ConnectedListener(string Ip, string Country, string Flag, string UserAgent,
    string BitrateLabel, TimeSpan Duration, string ListenerId)
{
    /// <summary>
    /// These three return the constructor values unchanged, under other names.
    /// </summary>
    public string Player  => UserAgent;
    public string Bitrate => BitrateLabel;
    public string Id      => ListenerId;
}
