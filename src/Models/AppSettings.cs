using System.Collections.Generic;

namespace StreamBoss.Models;

public class AppSettings
{
    /// <summary>Nombre de la emisora</summary>
    public string StationName { get; set; } = "Mi Emisora";

    /// <summary>Ruta del logo de la emisora</summary>
    public string StationLogoPath { get; set; } = "";

    /// <summary>Slogan o lema de la emisora</summary>
    public string StationSlogan { get; set; } = "La mejor música";

    /// <summary>Género musical principal</summary>
    public string StationGenre { get; set; } = "Variada";

    /// <summary>Sitio web</summary>
    public string StationWebsite { get; set; } = "";

    /// <summary>Correo de contacto</summary>
    public string StationEmail { get; set; } = "";

    /// <summary>Dispositivo de audio de salida</summary>
    public string OutputDevice { get; set; } = "";

    /// <summary>Volumen maestro 0-100</summary>
    public int MasterVolume { get; set; } = 100;

    /// <summary>Tiempo de crossfade en segundos (0 = desactivado)</summary>
    public int CrossfadeTime { get; set; } = 3;

    /// <summary>Normalización de audio habilitada</summary>
    public bool NormalizationEnabled { get; set; } = true;

    /// <summary>Frecuencia de muestreo: 44100 o 22050</summary>
    public int AudioSampleRate { get; set; } = 44100;

    /// <summary>Canales de audio: 1 (mono) o 2 (stereo)</summary>
    public int AudioChannels { get; set; } = 2;

    /// <summary>Bitrate de transmisión en kbps</summary>
    public int AudioBitrate { get; set; } = 128;

    /// <summary>Volumen del micrófono 0-100</summary>
    public int MicrophoneVolume { get; set; } = 80;

    /// <summary>Volumen de música 0-100</summary>
    public int MusicVolume { get; set; } = 100;

    /// <summary>Índice o nombre del dispositivo de micrófono</summary>
    public string MicrophoneDevice { get; set; } = "";

    /// <summary>
    /// Host del servidor activo (preserva la sesión entre arranques).
    /// </summary>
    public string ActiveServerHost { get; set; } = "stream.radiohost.example";

    /// <summary>Puerto del servidor activo</summary>
    public int ActiveServerPort { get; set; } = 8000;

    /// <summary>Mountpoint del servidor activo</summary>
    public string ActiveServerMountpoint { get; set; } = "/stream";

    /// <summary>Usuario del servidor activo</summary>
    public string ActiveServerUser { get; set; } = "source";

    /// <summary>Contraseña del servidor activo</summary>
    public string ActiveServerPassword { get; set; } = "";

    /// <summary>Tipo del servidor activo (Icecast, Shoutcast o la plataforma propia)</summary>
    public string ActiveServerType { get; set; } = "Icecast";

    /// <summary>ID de la emisora conectada vía Platform API (preservado entre arranques).</summary>
    public int ActiveServerStreamId { get; set; } = 1;

    /// <summary>Carpetas de música</summary>
    public List<string> MusicFolders { get; set; } = new();

    /// <summary>Carpetas de vídeo</summary>
    public List<string> VideoFolders { get; set; } = new();

    // ── Redes Sociales ────────────────────────────────────────────────────────

    /// <summary>Facebook Live / Stream Key</summary>
    public string FacebookStreamKey { get; set; } = "";

    /// <summary>URL RTMP de Facebook</summary>
    public string FacebookRtmpUrl { get; set; } = "rtmps://live-api-s.facebook.com:443/rtmp";

    /// <summary>YouTube Live Stream Key</summary>
    public string YouTubeStreamKey { get; set; } = "";

    /// <summary>URL RTMP de YouTube</summary>
    public string YouTubeRtmpUrl { get; set; } = "rtmp://a.rtmp.youtube.com/live2";

    /// <summary>Twitch Stream Key</summary>
    public string TwitchStreamKey { get; set; } = "";

    /// <summary>URL RTMP de Twitch</summary>
    public string TwitchRtmpUrl { get; set; } = "rtmp://live.twitch.tv/app";

    /// <summary>TikTok Live Stream Key</summary>
    public string TikTokStreamKey { get; set; } = "";

    /// <summary>URL RTMP de TikTok</summary>
    public string TikTokRtmpUrl { get; set; } = "rtmp://push.live.tiktok.com/live/";

    /// <summary>Instagram Live Stream Key</summary>
    public string InstagramStreamKey { get; set; } = "";

    /// <summary>URL RTMP de Instagram</summary>
    public string InstagramRtmpUrl { get; set; } = "rtmps://live-upload.instagram.com:443/rtmp/";

    /// <summary>Servidor RTMP personalizado (tu propia plataforma / auto-hospedada)</summary>
    public string CustomRtmpUrl { get; set; } = "rtmp://stream.radiohost.example/live";

    /// <summary>Stream key para el RTMP personalizado</summary>
    public string CustomRtmpKey { get; set; } = "";

    /// <summary>Nombre a mostrar para el servidor personalizado</summary>
    public string CustomRtmpName { get; set; } = "Mi servidor";

    // ── Plataformas — chat y monitorización ─────────────────────────────────

    /// <summary>Canal de Twitch a leer vía IRC anónimo (ej. "mi_emisora"). Vacío = sin chat.</summary>
    public string TwitchChannel { get; set; } = "";

    /// <summary>LiveChatId de YouTube. Se obtiene una vez con YouTubeChatService.GetActiveLiveChatIdAsync
    /// y se guarda aquí para próximas conexiones. Vacío = sin chat.</summary>
    public string YouTubeLiveChatId { get; set; } = "";

    /// <summary>API key de YouTube Data API v3. Necesaria para listar broadcasts
    /// activos y para el polling de chat. Si vacío, el chat de YouTube queda desactivado.</summary>
    public string YouTubeApiKey { get; set; } = "";

    /// <summary>URL HTTP del stat.xml del servidor RTMP (Wowza / Crtmpserver /
    /// Nginx-rtmp). Ej: "http://stream.radiohost.example/stat". Vacío = sin monitoreo
    /// de espectadores RTMP.</summary>
    public string RtmpStatUrl { get; set; } = "";

    // ── Plataforma propia (opcional, para sincronizar tu panel) ───────
    /// <summary>URL base de tu panel (ej. https://stream.radiohost.example).
    /// Vacío si solo usas el servidor de streaming sin panel.</summary>
    public string PlatformApiBase { get; set; } = "https://stream.radiohost.example";

    /// <summary>Stream key de tu canal en la plataforma (la del dashboard del cliente).
    /// PlatformApiToken: token heredado, solo de referencia.</summary>
    public string PlatformStreamKey { get; set; } = "";
    /// <summary>
    /// This has no summary of its own. The note on PlatformStreamKey above covers it as an
    /// inherited token kept only for reference. Like the other credentials here it defaults to
    /// empty.
    /// </summary>
    public string PlatformApiToken { get; set; } = "";

    // ── Modo TV ──────────────────────────────────────────────────────────

    /// <summary>Canales de televisión configurados</summary>
    public List<LiveChannel> TvChannels { get; set; } = new()
    {
        new LiveChannel { Id = 1, Name = "StreamBoss TV",     Icon = "📺", Category = "TV",          IsOnAir = true  },
        new LiveChannel { Id = 2, Name = "Deportes 24h",      Icon = "⚽", Category = "Sports",      IsOnAir = true  },
        new LiveChannel { Id = 3, Name = "Música Non-Stop",   Icon = "🎵", Category = "Music",       IsOnAir = true  },
        new LiveChannel { Id = 4, Name = "Películas y Series",Icon = "🎬", Category = "Entertainment",IsOnAir = false },
    };

    // ── Ventana ─────────────────────────────────────────────────────────────

    /// <summary>Ventana maximizada</summary>
    public bool WindowMaximized { get; set; } = true;

    /// <summary>Ancho de la ventana</summary>
    public double WindowWidth { get; set; } = -1;

    /// <summary>Alto de la ventana</summary>
    public double WindowHeight { get; set; } = -1;

    /// <summary>Posición X de la ventana</summary>
    public double WindowLeft { get; set; } = -1;

    /// <summary>Posición Y de la ventana</summary>
    public double WindowTop { get; set; } = -1;

    // ── Licencia ───────────────────────────────────────────────────────────

    /// <summary>Clave de licencia válida</summary>
    public string LicenseKey { get; set; } = "";

    /// <summary>Correo de la licencia</summary>
    public string LicenseEmail { get; set; } = "";

    /// <summary>Plan: Free, Solo o Multicast</summary>
    public string LicensePlan { get; set; } = "Free";

    // ── Webcam ──────────────────────────────────────────────────────────────

    /// <summary>Nombre del dispositivo de cámara seleccionado</summary>
    public string WebcamDeviceName { get; set; } = "";

    /// <summary>Posición X del PiP de webcam como fracción del ancho del contenedor (0.0 a 1.0)</summary>
    public double WebcamX { get; set; } = 0.66;

    /// <summary>Posición Y del PiP de webcam como fracción del alto del contenedor (0.0 a 1.0)</summary>
    public double WebcamY { get; set; } = 0.66;

    /// <summary>Ancho del PiP de webcam como fracción del ancho del contenedor (0.0 a 1.0)</summary>
    public double WebcamWidth { get; set; } = 0.30;

    /// <summary>Alto del PiP de webcam como fracción del alto del contenedor (0.0 a 1.0)</summary>
    public double WebcamHeight { get; set; } = 0.30;

    /// <summary>Tamaño del PiP: Small, Medium, Large (compatibilidad)</summary>
    public string WebcamSize { get; set; } = "Small";

    /// <summary>Posición del PiP: TopLeft, TopRight, BottomLeft, BottomRight (compatibilidad)</summary>
    public string WebcamPosition { get; set; } = "BottomRight";

    // ── TV Image Overlays ─────────────────────────────────────────────────────

    /// <summary>Capas de imagen personalizadas para el modo TV/stream</summary>
    public List<TvImageLayer> TvImageLayers { get; set; } = new();

    // ── Watermark (marca de agua) ──────────────────────────────────────────

    /// <summary>Habilitar visualización de marca de agua</summary>
    public bool WatermarkEnabled { get; set; } = false;

    /// <summary>Ruta absoluta de la imagen (PNG/JPG) de marca de agua</summary>
    public string WatermarkPath { get; set; } = "";

    /// <summary>Posición de la marca de agua: TopLeft, TopRight, BottomLeft, BottomRight</summary>
    public string WatermarkPosition { get; set; } = "TopRight";

    /// <summary>Opacidad de la marca de agua de 0.0 a 1.0</summary>
    public double WatermarkOpacity { get; set; } = 0.85;

    /// <summary>Escala de la marca de agua respecto al alto del contenedor (0.0 a 1.0)</summary>
    public double WatermarkScale { get; set; } = 0.14;

    // ── Ticker / GFX (redes para TV) ──────────────────────────────────────────

    /// <summary>Habilitar ticker de redes sociales</summary>
    public bool TickerEnabled { get; set; } = false;

    /// <summary>Texto del ticker de redes</summary>
    public string TickerText { get; set; } = "";

    /// <summary>Velocidad del ticker: Slow, Medium, Fast</summary>
    public string TickerSpeed { get; set; } = "Medium";

    /// <summary>Color de fondo del ticker (formato #AARRGGBB)</summary>
    public string TickerBgColor { get; set; } = "#CC000000";

    /// <summary>Color del texto del ticker</summary>
    public string TickerTextColor { get; set; } = "#FFFFFF";

    // ── Auto-DJ ──────────────────────────────────────────────────────────────

    /// <summary>Habilitar reproducción automática al agotar la playlist activa</summary>
    public bool AutoDJEnabled { get; set; } = false;

    // ── Arranque de biblioteca ────────────────────────────────────────────────

    /// <summary>Reescanear carpetas de música activas en segundo plano al iniciar</summary>
    public bool AutoScanOnStartup { get; set; } = false;

    // ── Directorio público de archivos ─────────────────────────

    /// <summary>Publicar el listado navegable y los archivos de las carpetas de música
    /// activas bajo la ruta /files del servidor.</summary>
    public bool PublicDirectoryListing { get; set; } = false;
}
