namespace StreamBoss.Models;

/// <summary>
/// Parte del Plan: anuncio de la hora exacta desde una carpeta de audios.
/// </summary>
public sealed class HourAnnouncerConfig
{
    /// <summary>
    /// Active defaults to false, so a new announcer is off until it is enabled.
    /// </summary>
    public bool   Active     { get; set; }
    public string FolderPath { get; set; } = "";

    /// <summary>Espera transición limpia entre canciones antes de anunciar.</summary>
    public bool WaitForCleanTransition { get; set; } = true;

    // Estado runtime
    public DateTime? LastTriggeredAt;
}
