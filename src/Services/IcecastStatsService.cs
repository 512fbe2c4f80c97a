/*
 * Polls Icecast and RTMP statistics and publishes listener counts, per-listener details and an
 * estimated bandwidth figure to AppState. The single shared instance is set up with Configure;
 * Start then runs PollAsync at once and on every 5 second tick of a DispatcherTimer until Stop.
 * Each poll reads the status JSON for the listener count, the admin listclients XML for individual
 * listeners, resolves unseen listener IPs to a country and flag through one batch geolocation call
 * cached in _geoCache, and reads RTMP viewer counts from an XML stat page. KickListenerAsync uses
 * the same host, mount and admin password to drop one listener.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Xml.Linq;
using StreamBoss.Models;
using ConnectedListener = StreamBoss.Models.ConnectedListener;

namespace StreamBoss.Services;

/// <summary>
/// Servicio de métricas (oyentes e ingreso) del relay Icecast-KH.
/// Usa la página estándar de estado de Icecast: http://host:port/status-json.xsl
///
/// Se expone como singleton (Instance).
/// </summary>
public sealed class IcecastStatsService : IDisposable
{
    /// <summary>
    /// The constructor is private, so this field holds the only instance.
    /// </summary>
    public static readonly IcecastStatsService Instance = new();

    /// <summary>
    /// The 6 second timeout limits every request made here, including the geolocation and RTMP
    /// calls.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    private string _host = "";
    private int _port = 8000;
    private string _mount = "/stream";
    private string _password = "";

    /// <summary>
    /// Maps an IP to a country name and flag emoji. It is kept across polls so each address is
    /// looked up only once, until the cache is cleared after passing 2000 entries.
    /// </summary>
    private readonly Dictionary<string, (string Country, string Flag)> _geoCache = new();

    private IcecastStatsService()
    {
        // The tick handler awaits PollAsync, which catches its own exceptions, so no error escapes
        // the timer event.
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public void Configure(string host, int port, string mount, string password)
    {
        _host = host.Trim();
        _port = port;
        // Makes sure the mount starts with "/"; for example, "stream" becomes "/stream".
        _mount = mount.StartsWith("/") ? mount.Trim() : "/" + mount.Trim();
        _password = password;
    }

    public void Start()
    {
        // Nothing is scheduled while no host is configured.
        if (string.IsNullOrWhiteSpace(_host)) return;
        _timer.Start();
        // Polls once right away, so the first figures do not wait for the first tick.
        _ = PollAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task PollAsync()
    {
        if (string.IsNullOrWhiteSpace(_host)) return;
        try
        {
            // GetListenerCountAsync is the only step that lets network or JSON errors through;
            // they reach the catch below and zero all figures. The client list, geolocation and
            // RTMP steps return empty or zero values on failure instead.
            int listeners  = await GetListenerCountAsync();
            var rawClients = await GetClientsAsync();
            await ResolveGeoIpAsync(rawClients);

            // Each record is copied with its cached country and flag, and IPs that are not
            // resolved yet keep the placeholders set by GetClientsAsync.
            var clients = rawClients
                .Select(c => _geoCache.TryGetValue(c.Ip, out var geo)
                    ? c with { Country = geo.Country, Flag = geo.Flag }
                    : c)
                .ToList();

            // Counts distinct resolved countries and ignores the "—" placeholder.
            int countries = clients.Select(c => c.Country)
                .Where(c => c != "—").Distinct().Count();

            int rtmpViewers = await GetRtmpViewersAsync();

            int kbpsPerViewer = AppSettingsService.Instance.Current.AudioBitrate > 0
                ? AppSettingsService.Instance.Current.AudioBitrate : 128;
            // Worked example: 10 listeners at 128 kbps and 2 RTMP viewers give (1280 + 4256) /
            // 1024 = 5.40625, which rounds to 5.41. A configured audio bitrate of zero or less
            // counts as 128.
            double ingestMbps = Math.Round((listeners * kbpsPerViewer + rtmpViewers * 2128) / 1024.0, 2);

            AppState.UpdateStats(listeners, rtmpViewers, countries, ingestMbps, RadioEngineService.Instance.IsStreaming, $"Conectado — {_host}:{_port}", clients);
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message goes into the status text, and the
            // client list is passed as null.
            AppState.UpdateStats(0, 0, 0, 0, RadioEngineService.Instance.IsStreaming, $"Sin estadísticas: {ex.Message.Split('\n')[0]}", null);
        }
    }

    /// <summary>Oyentes vía el JSON estándar de status de Icecast.</summary>
    private async Task<int> GetListenerCountAsync()
    {
        var url = $"http://{_host}:{_port}/status-json.xsl";
        var json = await _http.GetStringAsync(url);

        // icestats.source is an array when the server has several mounts and a single object when
        // it has one. Both become a sequence; any other shape counts as zero listeners.
        var sources = JsonNode.Parse(json)?["icestats"]?["source"];
        IEnumerable<JsonNode?> nodes = sources switch
        {
            JsonArray arr => arr.OfType<JsonNode>(),
            JsonObject obj => new JsonNode?[] { obj },
            _ => Enumerable.Empty<JsonNode?>()
        };

        // Sums the listeners of every source whose listenurl maps to this mount.
        return nodes
            .Where(s => IsOwnMount(s?["listenurl"]?.GetValue<string>()))
            .Sum(s => s?["listeners"]?.GetValue<int>() ?? 0);
    }

    /// <summary>
    /// Compares the URL path with the configured mount, ignoring case, after stripping one trailing
    /// _lq_autodj, _autodj or _lq suffix. For example, a listenurl ending in /stream_autodj gives
    /// the path /stream_autodj, which becomes /stream and matches the mount /stream. A value that
    /// is not an absolute URI is compared as given.
    /// </summary>
    private bool IsOwnMount(string? listenUrl)
    {
        if (string.IsNullOrEmpty(listenUrl)) return false;
        string path;
        try { path = new Uri(listenUrl, UriKind.Absolute).AbsolutePath; }
        catch { path = listenUrl; }

        string baseMount = _mount.StartsWith('/') ? _mount : "/" + _mount;
        return string.Equals(Regex.Replace(path, "(_lq_autodj|_autodj|_lq)$", ""), baseMount, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lista oyentes vía la API admin estándar: /admin/listclients?mount=/stream
    /// Devuelve la respuesta XML con detalles (IP, UA, duración, ID para desconectar).
    /// </summary>
    private async Task<List<ConnectedListener>> GetClientsAsync()
    {
        try
        {
            var adminUrl = $"http://{_host}:{_port}/admin/listclients?mount={_mount}";
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"admin:{_password}"));

            using var req = new HttpRequestMessage(HttpMethod.Get, adminUrl);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
            using var resp = await _http.SendAsync(req);
            // A non-success status, such as rejected credentials, gives an empty list rather than
            // an error.
            if (!resp.IsSuccessStatusCode) return new();

            var xml = await resp.Content.ReadAsStringAsync();
            var doc = XDocument.Parse(xml);

            // The label comes from local settings rather than the server reply, so every listener
            // shows the same bitrate.
            string bitrateLabel = $"{AppSettingsService.Instance.Current.AudioBitrate} kbps";

            // Fields are read through Elem, so element names match without regard to case. Missing
            // values fall back to "—", a zero duration or an empty ID, and Connected is read as
            // whole seconds.
            return doc.Descendants("listener")
                .Select(l => new ConnectedListener(
                    Ip: Elem(l, "IP") ?? "—",
                    Country: "—",
                    Flag: "🌐",
                    UserAgent: Elem(l, "UserAgent") ?? Elem(l, "useragent") ?? "—",
                    BitrateLabel: bitrateLabel,
                    Duration: TimeSpan.FromSeconds(int.TryParse(Elem(l, "Connected"), out var secs) ? secs : 0),
                    ListenerId: Elem(l, "ID") ?? ""
                )).ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Desconecta un oyente específico por su ID, usando el comando estándar killclient de Icecast.
    /// GET /admin/killclient?mount=/stream&id={id}
    /// </summary>
    public async Task<bool> KickListenerAsync(string listenerId)
    {
        // Returns false without sending a request when the host or ID is blank. Otherwise the
        // result is whether the server answered with a success status, and any exception also
        // gives false.
        if (string.IsNullOrWhiteSpace(_host) || string.IsNullOrWhiteSpace(listenerId)) return false;
        try
        {
            var url = $"http://{_host}:{_port}/admin/killclient?mount={_mount}&id={Uri.EscapeDataString(listenerId)}";
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"admin:{_password}"));

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the text of the first child element whose local name matches, ignoring case and
    /// namespace, or null when there is none.
    /// </summary>
    private static string? Elem(XElement el, string name)
        => el.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Consulta ip-api.com/batch para resolver país y bandera de todas las IPs
    /// pendientes en una sola llamada POST. Resultados cacheados
    /// para no repetir peticiones a IPs ya geolocalizadas.
    /// Máximo 100 IPs por llamada (límite de la API en modo gratuito).
    /// </summary>
    private async Task ResolveGeoIpAsync(List<ConnectedListener> clients)
    {
        // Collects distinct IPs that are not cached yet, skips the "—" placeholder and caps the
        // batch at 100; any IPs beyond that wait for a later poll.
        var pending = clients.Select(c => c.Ip)
            .Where(ip => ip != "—" && !_geoCache.ContainsKey(ip))
            .Distinct()
            .Take(100)
            .ToList();

        if (pending.Count == 0) return;

        try
        {
            // The request body is a JSON array holding one object with a query field for each IP.
            var body = JsonSerializer.Serialize(pending.Select(ip => new { query = ip }).ToArray());
            using var req = new HttpRequestMessage(HttpMethod.Post, "http://ip-api.com/batch?fields=status,country,countryCode,query");
            req.Content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return;

            var raw = await resp.Content.ReadAsStringAsync();
            var results = JsonSerializer.Deserialize<GeoIpResult[]>(raw) ?? [];

            foreach (var r in results)
            {
                if (string.IsNullOrEmpty(r.Query)) continue;
                // Failed lookups are cached as placeholders too, so the same address is not
                // queried again on the next poll.
                _geoCache[r.Query] = r.Status == "success"
                    ? (r.Country ?? "—", CountryCodeToFlag(r.CountryCode ?? ""))
                    : ("—", "🌐");
            }

            // The whole cache is emptied once it passes 2000 entries, after which every listener
            // is looked up again.
            if (_geoCache.Count > 2000) _geoCache.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Maps the batch response fields by their JSON names. All are nullable, so absent fields
    /// deserialize to null.
    /// </summary>
    private record GeoIpResult(
        [property: System.Text.Json.Serialization.JsonPropertyName("status")]      string? Status,
        [property: System.Text.Json.Serialization.JsonPropertyName("country")]     string? Country,
        [property: System.Text.Json.Serialization.JsonPropertyName("countryCode")] string? CountryCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("query")]       string? Query);

    private static string CountryCodeToFlag(string code)
    {
        // Anything other than a two-character code gets the globe placeholder. Each letter is
        // shifted into the regional indicator range; for example, "es" becomes "ES", which gives
        // 0x1F1E6+4 and 0x1F1E6+18, the two symbols that render as a flag.
        if (code.Length != 2) return "🌐";
        // Regional Indicator Symbols: A=0x1F1E6, B=0x1F1E7, etc.
        return string.Concat(code.ToUpper().Select(c =>
            char.ConvertFromUtf32(0x1F1E6 + (c - 'A'))));
    }

    /// <summary>
    /// Obtiene espectadores RTMP desde la página de estadísticas del servidor RTMP.
    /// </summary>
    private async Task<int> GetRtmpViewersAsync()
    {
        // An empty URL means no RTMP stats are configured, which counts as zero viewers.
        string statUrl = BuildRtmpStatUrl();
        if (string.IsNullOrEmpty(statUrl)) return 0;

        try
        {
            var xml = await _http.GetStringAsync(statUrl);
            var doc = System.Xml.Linq.XDocument.Parse(xml);
                
            // When a stream key is set, only streams with exactly that name are counted; when none
            // is set, every stream on the stat page is summed.
            var streamKey = AppSettingsService.Instance.Current.CustomRtmpKey?.Trim() ?? "";
            
            int total = 0;
                foreach (var s in doc.Descendants("stream"))
                {
                    var nameNode = s.Element("name");
                    var name = nameNode?.Value ?? "";
                    if (!string.IsNullOrEmpty(streamKey) && name != streamKey)
                        continue;
                        
                    var cNode = s.Element("nclients");
                    // Streams without a numeric nclients value are skipped.
                    if (!int.TryParse(cNode?.Value, out var n)) continue;
                    // Descontamos 1 cliente (la sesión publish) para mostrar solo oyentes reales.
                    total += Math.Max(0, n - 1);
                }
                return total;
            }
            catch { return 0; }
        }

    private static string BuildRtmpStatUrl()
    {
        var cfg = AppSettingsService.Instance.Current;
        if (!string.IsNullOrWhiteSpace(cfg.RtmpStatUrl))
            return cfg.RtmpStatUrl.Trim();

        var rtmpUrl = cfg.CustomRtmpUrl?.Trim() ?? "";
        if (string.IsNullOrEmpty(rtmpUrl)) return "";

        try
        {
            var rtmp = new Uri(rtmpUrl.Replace("rtmps://", "http://").Replace("rtmp://", "http://"));
            return $"http://{rtmp.Host}/stat";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Stops polling and disposes the HttpClient that every request of the singleton uses.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _http.Dispose();
    }
}
