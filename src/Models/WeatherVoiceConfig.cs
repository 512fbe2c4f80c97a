namespace StreamBoss.Models;

/// <summary>
/// Parte del Plan: Clima Voz.
/// Anuncia el clima (con TTS) dentro de la ventana horaria y los días configurados.
/// El mensaje se arma desde un template con tokens dinámicos.
/// </summary>
public sealed class WeatherVoiceConfig
{
    /// <summary>
    /// Off by default, unlike batches and spots.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>Nombre de la ciudad. Se usa como {CIUDAD}.</summary>
    public string CityName { get; set; } = "";
    /// <summary>
    /// Coordinates default to 0,0 and are separate from CityName, so setting one does not update
    /// the other here.
    /// </summary>
    public double Latitude  { get; set; }
    public double Longitude { get; set; }

    public TimeSpan TimeStart { get; set; } = new TimeSpan(6, 0, 0);
    public TimeSpan TimeEnd   { get; set; } = new TimeSpan(22, 0, 0);
    /// <summary>
    /// All seven days start false, so no day is enabled until one is set.
    /// </summary>
    public bool[] Days { get; set; } = new bool[7];

    /// <summary>°F en lugar de °C.</summary>
    public bool UseFahrenheit { get; set; }

    /// <summary>Espera transición limpia entre canciones antes de anunciar.</summary>
    public bool WaitForCleanTransition { get; set; } = true;

    /// <summary>Velocidad de voz TTS nativo.</summary>
    public int VoiceRate { get; set; } = 0;

    /// <summary>
    /// Voz TTS nativa a usar.
    /// </summary>
    public string VoiceName { get; set; } = "";

    /// <summary>
    /// Template del mensaje con tokens: {CIUDAD}, {TEMPERATURA}, {SENSACION},
    /// {CONDICION}, {HUMEDAD}, {VIENTO}.
    /// </summary>
    public string Template { get; set; } =
        "El estado del tiempo para {CIUDAD} presenta {CONDICION}. " +
        "La temperatura es de {TEMPERATURA} grados, " +
        "con sensación térmica de {SENSACION} grados, " +
        "humedad de {HUMEDAD} por ciento " +
        "y vientos de {VIENTO} kilómetros por hora.";

    // Estado runtime
    public DateTime? LastTriggeredAt;
    /// <summary>
    /// Null until a report text has been produced.
    /// </summary>
    public string? LastReportText;
}
