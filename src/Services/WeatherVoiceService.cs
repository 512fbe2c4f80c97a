using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Threading;
using StreamBoss.Models;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Anuncios de clima con voz: una plantilla de texto, un horario (días de la
/// semana + rango de horas) que se revisa periódicamente, y una voz de Windows
/// (System.Speech) que genera el audio.
///
/// El reporte se pide al vuelo a la API gratuita de Open‑Meteo y se arma el
/// texto del anuncio con las variables de la plantilla. Ese texto se renderiza
/// a un WAV con la voz de Windows y se encola en el AdvancedSchedulerService
/// como un anuncio más.
/// </summary>
public sealed class WeatherVoiceService
{
    /// <summary>
    /// Config file shared by Save and Load. It lives under the user's ApplicationData folder, so
    /// settings survive restarts.
    /// </summary>
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "weather_voice.json");
    /// <summary>
    /// Synthesized announcements are written here. CleanupOldAudioFiles keeps only the five newest
    /// "clima_*.wav" files.
    /// </summary>
    private static readonly string AudioDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "weather_audio");

    public event Action? DataChanged;

    public WeatherVoiceConfig Config { get; private set; } = new();

    /// <summary>
    /// One client serves both geocoding and forecast requests. A request that stalls past 15 s
    /// throws and ends in the caller's catch.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Ticks on the UI thread. Every 30 s gives about two ticks inside minute zero of each hour,
    /// which is the only minute CheckSchedule fires in.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };

    // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
    public static readonly WeatherVoiceService Instance = new();

    /// <summary>
    /// Load runs before the timer starts, so the first tick already sees the persisted
    /// LastTriggeredAt and schedule.
    /// </summary>
    private WeatherVoiceService()
    {
        Load();
        _timer.Tick += (_, _) => CheckSchedule();
        _timer.Start();
    }

    public sealed record CityResult(string Name, double Latitude, double Longitude, string Admin, string Country)
    {
        public string Display => string.IsNullOrEmpty(Admin) ? $"{Name}, {Country}" : $"{Name}, {Admin}, {Country}";
    }

    /// <summary>
    /// Busca ciudades por nombre (autocompletado) con la API gratuita de
    /// geocodificación de Open‑Meteo. Devuelve las coincidencias, o vacío si
    /// falla la red.
    /// </summary>
    public async Task<List<CityResult>> SearchCityAsync(string query)
    {
        // Blank input returns an empty list without touching the network.
        if (string.IsNullOrWhiteSpace(query)) return new List<CityResult>();
        try
        {
            string url = "https://geocoding-api.open-meteo.com/v1/search" +
                         $"?name={Uri.EscapeDataString(query)}&count=6&language=es&format=json";
            string json = await _http.GetStringAsync(url);
            // A search with no matches has no "results" key; that is an empty list, not an error.
            JsonArray? results = JsonNode.Parse(json)?["results"]?.AsArray();
            if (results == null) return new List<CityResult>();
            // name, latitude and longitude are required: if one is missing the whole search throws
            // and returns empty. admin1 and country fall back to "".
            return results.Select(n => new CityResult(
                n!["name"]!.GetValue<string>(),
                n["latitude"]!.GetValue<double>(),
                n["longitude"]!.GetValue<double>(),
                n["admin1"]?.GetValue<string>() ?? "",
                n["country"]?.GetValue<string>() ?? ""
            )).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WeatherVoiceService: fallo buscando ciudad {Query}", query);
            return new List<CityResult>();
        }
    }

    public void SetCity(CityResult city)
    {
        // The display form ("Name, Admin, Country") is what {CIUDAD} later reads out.
        Config.CityName = city.Display;
        Config.Latitude = city.Latitude;
        Config.Longitude = city.Longitude;
        Save();
        DataChanged?.Invoke();
    }

    /// <summary>Voces de Windows TTS realmente instaladas en esta máquina.</summary>
    public static List<string> GetAvailableVoices()
    {
        try
        {
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            return synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WeatherVoiceService: no se pudieron listar las voces instaladas");
            return new List<string>();
        }
    }

    public void UpdateSettings(WeatherVoiceConfig updated)
    {
        Config = updated;
        Save();
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Pide el clima, arma el texto con la plantilla, y lo encola como un
    /// anuncio normal — el botón "Anunciar ahora" y el disparo automático por
    /// horario entran ambos por acá. Devuelve un mensaje legible para la UI en
    /// vez de lanzar, ya que el invocador típico es un botón.
    /// </summary>
    public async Task<(bool Ok, string Message)> RunNowAsync()
    {
        // Latitude and longitude both zero is treated as "no city chosen"; the scheduler uses the
        // same test.
        if (Config.Latitude == 0 && Config.Longitude == 0)
            return (false, "Configura una ciudad para comenzar.");
        try
        {
            WeatherReport? report = await FetchWeatherAsync();
            if (report == null) return (false, "No se pudo consultar el clima — revisa tu conexión.");

            string text = BuildAnnouncementText(report);
            // Saved before synthesis, so the UI shows the last report even if voice generation
            // fails. A manual run at 15:00:05 also makes CheckSchedule skip the 15:00 slot,
            // because 15:00:05 >= hourKey.
            Config.LastReportText = text;
            Config.LastTriggeredAt = DateTime.Now;
            Save();
            DataChanged?.Invoke();

            string? wav = SynthesizeToFile(text);
            if (wav == null) return (false, "No se pudo generar la voz — revisa que haya una voz de Windows instalada.");

            // Duck a 0 por defecto; 0.22 si el usuario eligió esperar a una
            // transición limpia.
            AdvancedSchedulerService.Instance.EnqueueAnnouncement(
                wav, "Estado del tiempo", "Clima con voz", duckFactor: Config.WaitForCleanTransition ? 0.22f : 0f);
            AdvancedSchedulerService.Instance.LogExternalActivity("Clima: " + Config.CityName);
            return (true, text);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WeatherVoiceService: fallo al generar el reporte");
            return (false, "Error: " + ex.Message);
        }
    }

    private sealed record WeatherReport(double Temp, double FeelsLike, double Humidity, double Wind, double Precip, int Code);

    private async Task<WeatherReport?> FetchWeatherAsync()
    {
        // Only temperature follows the user's unit; wind is always requested in km/h.
        string unit = Config.UseFahrenheit ? "fahrenheit" : "celsius";
        // Invariant culture keeps "." as the decimal separator. A Spanish culture would write
        // "-34,6" and break the query string.
        string url = "https://api.open-meteo.com/v1/forecast" +
                     $"?latitude={Config.Latitude.ToString(CultureInfo.InvariantCulture)}" +
                     $"&longitude={Config.Longitude.ToString(CultureInfo.InvariantCulture)}" +
                     "&current=temperature_2m,relative_humidity_2m,apparent_temperature,precipitation,weather_code,wind_speed_10m" +
                     $"&temperature_unit={unit}&wind_speed_unit=kmh";
        string json = await _http.GetStringAsync(url);
        // A missing "current" block yields null (the "check your connection" message). A missing
        // field inside it throws instead, and RunNowAsync catches that.
        JsonNode? c = JsonNode.Parse(json)?["current"];
        if (c == null) return null;
        return new WeatherReport(
            c["temperature_2m"]!.GetValue<double>(),
            c["apparent_temperature"]!.GetValue<double>(),
            c["relative_humidity_2m"]!.GetValue<double>(),
            c["wind_speed_10m"]!.GetValue<double>(),
            c["precipitation"]!.GetValue<double>(),
            c["weather_code"]!.GetValue<int>());
    }

    private string BuildAnnouncementText(WeatherReport r)
    {
        // Each placeholder is replaced wherever it appears, and unknown ones stay as literal text.
        // Math.Round rounds halves to even: 21.5 becomes "22", 22.5 becomes "22", precipitation
        // 0.25 becomes "0.2".
        return Config.Template
            .Replace("{CIUDAD}", Config.CityName)
            .Replace("{CONDICION}", WmoCodeToText(r.Code))
            .Replace("{TEMPERATURA}", Math.Round(r.Temp).ToString())
            .Replace("{SENSACION}", Math.Round(r.FeelsLike).ToString())
            .Replace("{HUMEDAD}", Math.Round(r.Humidity).ToString())
            .Replace("{VIENTO}", Math.Round(r.Wind).ToString())
            .Replace("{PRECIPITACION}", Math.Round(r.Precip, 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Resumen en texto de un código de tiempo WMO.</summary>
    private static string WmoCodeToText(int code)
    {
        // Codes not listed fall through to "condiciones variables".
        return code switch
        {
            0 => "cielo despejado",
            1 or 2 => "parcialmente nublado",
            3 => "cielo nublado",
            45 or 48 => "niebla",
            51 or 53 or 55 => "llovizna",
            56 or 57 => "llovizna helada",
            61 or 63 or 65 => "lluvia",
            66 or 67 => "lluvia helada",
            71 or 73 or 75 or 77 => "nieve",
            80 or 81 or 82 => "chubascos",
            85 or 86 => "chubascos de nieve",
            95 => "tormenta eléctrica",
            96 or 99 => "tormenta con granizo",
            _ => "condiciones variables",
        };
    }

    private string? SynthesizeToFile(string text)
    {
        try
        {
            Directory.CreateDirectory(AudioDir);
            // The "clima_" prefix is what CleanupOldAudioFiles matches; files without it are never
            // deleted.
            string path = Path.Combine(AudioDir, $"clima_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            if (!string.IsNullOrEmpty(Config.VoiceName))
            {
                // An unknown or uninstalled voice name is ignored and the synthesizer's default
                // voice is used.
                try { synth.SelectVoice(Config.VoiceName); } catch { }
            }
            // SpeechSynthesizer.Rate only accepts -10..10 and throws outside it. A stored 15
            // becomes 10.
            synth.Rate = Math.Clamp(Config.VoiceRate, -10, 10);
            synth.SetOutputToWaveFile(path);
            synth.Speak(text);
            // Releases the WAV file before it is enqueued and before cleanup lists the folder.
            synth.SetOutputToNull();
            // Runs after the new file exists, so it counts among the five kept.
            CleanupOldAudioFiles();
            return path;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WeatherVoiceService: fallo sintetizando la voz");
            return null;
        }
    }

    private static void CleanupOldAudioFiles()
    {
        try
        {
            // Newest first by creation time; everything past the fifth is deleted.
            foreach (string old in Directory.GetFiles(AudioDir, "clima_*.wav")
                         .OrderByDescending(File.GetCreationTimeUtc)
                         .Skip(5))
                File.Delete(old);
        }
        catch { /* limpieza mejor esfuerzo */ }
    }

    private void CheckSchedule()
    {
        if (!Config.Active || (Config.Latitude == 0 && Config.Longitude == 0)) return;
        DateTime now = DateTime.Now;
        // DayOfWeek has Sunday=0. Example: Monday (1) becomes 0 and Sunday (0) becomes 6, matching
        // the Monday-first Days array.
        int day = ((int)now.DayOfWeek + 6) % 7; // lunes=0
        if (!Config.Days[day]) return;
        TimeSpan t = now.TimeOfDay;
        // Both bounds are inclusive. With a 22:00–02:00 range, 23:00 and 01:00 are in, 12:00 is
        // out.
        bool inRange = Config.TimeStart <= Config.TimeEnd
            ? t >= Config.TimeStart && t <= Config.TimeEnd
            : t >= Config.TimeStart || t <= Config.TimeEnd; // rango que cruza medianoche
        if (!inRange || now.Minute != 0) return;

        // Truncated to the hour, so both ticks of minute zero map to the same key and the second
        // one returns at the check below.
        DateTime hourKey = new(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        if (Config.LastTriggeredAt.HasValue && Config.LastTriggeredAt.Value >= hourKey) return;
        // Stored and saved before the async run starts, so a tick or restart within the same
        // minute does not fire again.
        Config.LastTriggeredAt = hourKey;
        Save();
        // RunNowAsync catches its own errors, and its result is discarded here.
        _ = RunNowAsync();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            File.WriteAllText(SavePath, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warning(ex, "WeatherVoiceService: no se pudo guardar {Path}", SavePath); }
    }

    private void Load()
    {
        if (!File.Exists(SavePath)) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<WeatherVoiceConfig>(File.ReadAllText(SavePath));
            // A null result or a read error keeps the default Config.
            if (loaded != null) Config = loaded;
        }
        catch (Exception ex) { Log.Warning(ex, "WeatherVoiceService: no se pudo leer {Path}", SavePath); }
    }
}
