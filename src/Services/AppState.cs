using StreamBoss.Models;

namespace StreamBoss.Services;

/// <summary>
/// Estado global de la app y bus de eventos entre pantallas y servicios.
/// Cada valor que cambia avisa con su evento; los eventos se disparan en el hilo
/// de quien llama (las vistas re-despachan a la UI).
/// </summary>
public static class AppState
{
    // ── Estadísticas del aire ────────────────────────────────────────────────
    public static bool IsOnAir { get; private set; }
    public static DateTime? OnAirSince { get; private set; }
    public static int Listeners { get; private set; }
    public static int TvViewers { get; private set; }
    public static List<ConnectedListener> ConnectedListeners { get; private set; } = new();
    public static int UniqueCountries { get; private set; }
    public static double BandwidthMbps { get; private set; }
    public static string ServerStatus { get; private set; } = "Sin conexión";

    /// <summary>Pico de oyentes por hora del día (0-23).</summary>
    public static IReadOnlyList<int> HourlyPeaks => _hourlyPeaks;
    /// <summary>
    /// HourlyPeaks wraps this same array, so readers see later peaks without asking again.
    /// </summary>
    private static readonly int[] _hourlyPeaks = new int[24];

    public static event Action? StatsRefreshed;

    public static void UpdateStats(int listeners, int tvViewers, int countries, double bandwidthMbps,
        bool isOnAir, string serverStatus, List<ConnectedListener>? clients = null)
    {
        // Compare against the old IsOnAir before overwriting it. This takes the start time only on
        // an off-to-on change, so repeated on-air updates keep the original time.
        if (isOnAir && !IsOnAir) OnAirSince = DateTime.Now;
        if (!isOnAir) OnAirSince = null;
        IsOnAir = isOnAir;
        Listeners = listeners;
        TvViewers = tvViewers;
        UniqueCountries = countries;
        BandwidthMbps = bandwidthMbps;
        ServerStatus = serverStatus;
        // ConnectedListeners is never null after an update; a missing list becomes an empty one.
        ConnectedListeners = clients ?? new();
        // Slots are keyed by local hour and are never reset, so each one holds the highest
        // combined audience ever seen in that hour. Example: 120 listeners plus 30 viewers during
        // hour 21 lift slot 21 to at least 150.
        int hour = DateTime.Now.Hour;
        _hourlyPeaks[hour] = Math.Max(_hourlyPeaks[hour], listeners + tvViewers);
        // This is raised only after every field is set, so handlers read one consistent snapshot.
        StatsRefreshed?.Invoke();
    }

    // ── Lo que suena ─────────────────────────────────────────────────────────
    public static string NowPlayingTitle { get; private set; } = "";
    public static string NowPlayingArtist { get; private set; } = "";
    public static event Action? NowPlayingChanged;

    public static void UpdateNowPlaying(string title, string artist)
    {
        NowPlayingTitle = title;
        NowPlayingArtist = artist;
        NowPlayingChanged?.Invoke();
    }

    // ── Decks y navegación ───────────────────────────────────────────────────
    /// <summary>Deck al que van las cargas sin deck explícito ("A" o "B").</summary>
    public static string ActiveDeck { get; set; } = "A";
    public static event Action<string, string>? DeckLoadRequested;
    public static void RequestDeckLoad(string deck, string path) => DeckLoadRequested?.Invoke(deck, path);

    public static event Action<string>? NavigationRequested;
    public static void RequestNavigation(string id) => NavigationRequested?.Invoke(id);

    public static event Action? ViewChanged;
    public static void RaiseViewChanged() => ViewChanged?.Invoke();

    // ── Silencio maestro ─────────────────────────────────────────────────────
    public static float SavedMasterVolume { get; set; } = 1f;
    public static bool IsMuted { get; private set; }
    public static event Action? MuteChanged;

    public static void SetMute(bool muted)
    {
        // The event fires even when the value does not change.
        IsMuted = muted;
        MuteChanged?.Invoke();
    }

    // ── TV ───────────────────────────────────────────────────────────────────
    public static bool IsTvScreenActive { get; set; }
    public static bool TvCommercialPlaying { get; private set; }
    public static string TvCommercialName { get; private set; } = "";
    public static event Action<string, bool>? TvCommercialChanged;

    public static void SetTvCommercial(string name, bool playing)
    {
        TvCommercialName = name;
        TvCommercialPlaying = playing;
        TvCommercialChanged?.Invoke(name, playing);
    }

    public static int CurrentChannelIndex { get; private set; }
    public static event Action<int>? ChannelIndexChanged;

    public static void SetCurrentChannelIndex(int index)
    {
        CurrentChannelIndex = index;
        ChannelIndexChanged?.Invoke(index);
    }

    /// <summary>El control remoto pide a la pantalla de TV que cambie de canal.</summary>
    public static event Action<int>? RemoteChannelRequested;
    public static void RequestRemoteChannel(int index) => RemoteChannelRequested?.Invoke(index);

    public static event Action<bool, string>? ScheduleTvActiveChanged;
    public static void SetScheduleTvActive(bool active, string? contentUrl)
        => ScheduleTvActiveChanged?.Invoke(active, contentUrl ?? "");

    // ── Escaneo de biblioteca: uno a la vez ──────────────────────────────────
    private static int _libraryScan;
    /// <summary>
    /// Only the caller that moves the flag from 0 to 1 gets true. That caller must call
    /// EndLibraryScan, or every later scan is refused.
    /// </summary>
    public static bool TryBeginLibraryScan() => Interlocked.CompareExchange(ref _libraryScan, 1, 0) == 0;
    public static void EndLibraryScan() => Interlocked.Exchange(ref _libraryScan, 0);
}
