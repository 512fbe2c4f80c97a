using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Sincroniza StreamBoss con su plataforma: estación, peticiones de
/// canciones y contadores. Lee/escribe contra /api/v2/stations/{key}/...
/// autenticándose con el Access Token ("API key") de la estación.
///
/// Todo es opt-in: no se conecta si faltan datos (apiBase / key / token).
/// Las llamadas HTTP se hacen siempre en este servicio, nunca bloqueando
/// la UI (el sondeo es asíncrono).
/// </summary>
public sealed class PlatformSyncService : IDisposable
{
    public static readonly PlatformSyncService Instance = new();

    // Estático (de proceso): HttpClient solo guarda estado de conexión, es
    // thread-safe y es buena práctica reutilizarlo para todo el proceso.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Respuesta JSON de la lista de peticiones.</summary>
    private sealed class RequestsEnvelope
    {
        [JsonPropertyName("data")]
        public RequestsData? Data { get; set; }
    }

    private sealed class RequestsData
    {
        [JsonPropertyName("total")]
        public int Total { get; set; }

        [JsonPropertyName("requests")]
        public List<RequestRow> Requests { get; set; } = new();
    }

    private sealed class RequestRow
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("artist")]
        public string? Artist { get; set; }

        [JsonPropertyName("album")]
        public string? Album { get; set; }

        [JsonPropertyName("ip_address")]
        public string? IpAddress { get; set; }

        [JsonPropertyName("requested_at")]
        public string? RequestedAt { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    private sealed class NpEnvelope
    {
        [JsonPropertyName("data")]
        public NpData? Data { get; set; }
    }

    private sealed class NpData
    {
        [JsonPropertyName("is_online")]
        public bool IsOnline { get; set; }

        [JsonPropertyName("now_playing")]
        public NpTrack? NowPlaying { get; set; }

        [JsonPropertyName("listeners")]
        public int Listeners { get; set; }
    }

    private sealed class NpTrack
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("artist")]
        public string? Artist { get; set; }
    }

    /// <summary>
    /// A DispatcherTimer belongs to the dispatcher of the thread that creates it, here the first
    /// thread to touch Instance, and Tick runs on that thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(6) };
    private string _apiBase = "";   // sin barra final
    private string _streamKey = ""; // AutoDJ Key de la estación
    private string _token = "";     // Access Token (Bearer)
    private int _polling;           // guarda para no solapar sondeos

    /// <summary>Peticiones activas (pendientes) de la estación.</summary>
    public IReadOnlyList<SongRequest> Requests { get; private set; } = new List<SongRequest>();

    /// <summary>Título/artista de lo que la plataforma cree que suena ahora (vacío si no lo sabe).</summary>
    public string NowPlayingTitle { get; private set; } = "";
    public string NowPlayingArtist { get; private set; } = "";

    /// <summary>Oyentes actuales según la plataforma.</summary>
    public int Listeners { get; private set; }

    /// <summary>Si la plataforma considera que la emisora está en aire.</summary>
    public bool IsOnline { get; private set; }

    /// <summary>Último error de conexión con mensaje útil para el usuario (vacío si todo va bien).</summary>
    public string LastError { get; private set; } = "";

    /// <summary>Petición nueva recibida desde el último sondeo.</summary>
    public event Action<SongRequest>? NewRequest;

    /// <summary>Se dispara (en el hilo UI) tras cada sondeo, exitoso o no.</summary>
    public event Action? Updated;

    /// <summary>
    /// All three values must be non-blank; otherwise Start and every call do nothing.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_apiBase)
        && !string.IsNullOrWhiteSpace(_streamKey)
        && !string.IsNullOrWhiteSpace(_token);

    private PlatformSyncService()
    {
        // Async void handler; PollAsync catches its own errors so none escape onto the dispatcher.
        _timer.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>Aplica la config. Llamar tras cargar Settings y antes de <see cref="Start"/>.</summary>
    public void Configure(string apiBase, string streamKey, string token)
    {
        // A trailing '/' is removed so Url never produces a double slash before /api.
        _apiBase = (apiBase ?? "").Trim().TrimEnd('/');
        _streamKey = (streamKey ?? "").Trim();
        _token = (token ?? "").Trim();
    }

    /// <summary>
    /// Polls once at once, then every 6 s. Does nothing if Configure has not supplied all three
    /// values.
    /// </summary>
    public void Start()
    {
        if (!IsConfigured) return;
        _timer.Start();
        _ = PollAsync();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// The key is escaped because it is used as a single path segment.
    /// </summary>
    private string Url(string suffix) =>
        $"{_apiBase}/api/v2/stations/{Uri.EscapeDataString(_streamKey)}{suffix}";

    /// <summary>
    /// A new message is built every time because an HttpRequestMessage cannot be sent twice.
    /// </summary>
    private HttpRequestMessage Auth(HttpMethod method, string url)
    {
        var msg = new HttpRequestMessage(method, url);
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return msg;
    }

    private async Task PollAsync()
    {
        if (!IsConfigured) return;
        // Atomic 0→1; a tick that arrives while a poll is still awaiting returns at once. The
        // finally block resets it to 0.
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return; // ya hay un sondeo en curso

        try
        {
            // Peticiones: lo más importante — lista de pendientes.
            try
            {
                // Taken before the request. On the first successful poll Requests is still empty,
                // so every pending request is reported through NewRequest.
                var prevIds = Requests.Select(r => r.Id).ToHashSet();
                using var resp = await _http.SendAsync(Auth(HttpMethod.Get, Url("/requests")));
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    var data = JsonSerializer.Deserialize<RequestsEnvelope>(json);
                    // A body without data or requests yields an empty list and clears Requests.
                    var list = (data?.Data?.Requests ?? new List<RequestRow>())
                        .Select(r => new SongRequest(
                            r.Id,
                            r.Title ?? "",
                            r.Artist ?? "",
                            r.Album ?? "",
                            r.IpAddress ?? "",
                            ParseDate(r.RequestedAt),
                            r.Status ?? "pending"))
                        .ToList();
                    Requests = list;
                    LastError = "";

                    // Peticiones nuevas desde el último sondeo → notificación.
                    foreach (var r in list.Where(r => !prevIds.Contains(r.Id)))
                        NewRequest?.Invoke(r);
                }
                else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // On any non-success status Requests keeps its previous value; only LastError
                    // changes.
                    LastError = "API Key inválida (revisa tu token en el panel → Perfil).";
                }
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    LastError = "Emisora no encontrada o sin permiso para esa clave.";
                }
                else
                {
                    LastError = $"Peticiones: HTTP {(int)resp.StatusCode}";
                }

                // Estado de la emisora (np) — separado para que un fallo aquí no
                // tumbe las peticiones. Su error se ignora en silencio: no toca LastError.
                try
                {
                    // Runs whatever status /requests returned, but an exception thrown by the
                    // /requests call skips it. When it fails, the last known title, listeners and
                    // online state are kept.
                    using var npResp = await _http.SendAsync(Auth(HttpMethod.Get, Url("/np")));
                    var npJson = await npResp.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                    var env = JsonSerializer.Deserialize<NpEnvelope>(npJson);
                    var d = env?.Data;
                    if (d != null)
                    {
                        NowPlayingTitle = d.NowPlaying?.Title ?? "";
                        NowPlayingArtist = d.NowPlaying?.Artist ?? "";
                        Listeners = d.Listeners;
                        IsOnline = d.IsOnline;
                    }
                }
                catch
                {
                    // silencioso: un fallo de np nunca oculta ni cambia el estado de
                    // peticiones que ya haya cargado
                }
            }
            catch (Exception ex)
            {
                // Sin conexión u otro error: no rompemos la app, solo lo anotamos.
                LastError = ex.Message.Split('\n')[0];
                // Only the first line of the message goes to LastError; the full exception goes to
                // the debug log.
                Log.Debug(ex, "PlatformSyncService: fallo de sondeo");
            }
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
            // Always raised on the UI dispatcher, but only for polls that got past both early
            // returns. It is lost when Application.Current is null.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Updated?.Invoke());
        }
    }

    /// <summary>Marca una petición como reproducida (played) o la salta (skip).</summary>
    public async Task<bool> MarkAsync(long id, bool played)
    {
        // POSTs to /requests/{id}/done or /skip. A failure returns false and leaves Requests and
        // LastError as they were.
        if (!IsConfigured) return false;
        try
        {
            var verb = played ? "done" : "skip";
            using var resp = await _http.SendAsync(Auth(HttpMethod.Post, Url($"/requests/{id}/{verb}")));
            if (resp.IsSuccessStatusCode)
            {
                // Quitarla de la lista local sin esperar al siguiente sondeo.
                Requests = Requests.Where(r => r.Id != id).ToList();
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => Updated?.Invoke());
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PlatformSyncService: no se pudo marcar la petición {Id}", id);
            return false;
        }
    }

    /// <summary>
    /// Parses with the current culture. A null or unparsable value becomes the local time of the
    /// poll.
    /// </summary>
    private static DateTime ParseDate(string? s) =>
        DateTime.TryParse(s, out var d) ? d : DateTime.Now;

    /// <summary>
    /// Only stops the timer; the shared HttpClient stays alive for the whole process.
    /// </summary>
    public void Dispose() => _timer.Stop();
}
