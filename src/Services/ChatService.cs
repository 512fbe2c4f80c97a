using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace StreamBoss.Services
{
    public sealed class ChatService : IDisposable
    {
        public static readonly ChatService Instance = new();

        // Regex para parsear mensajes del IRC de Twitch
        // Formato: :usuario!usuario@usuario.tmi.twitch.tv PRIVMSG #canal :texto
        private static readonly Regex TwitchPrivMsg = new(
            @":(\w+)!\w+@\w+\.tmi\.twitch\.tv PRIVMSG #\w+ :(.+)",
            RegexOptions.Compiled);

        public static event Action<ChatMessage>? MessageReceived;
        public static event Action<string>?      StatusChanged;

        public bool TwitchConnected  { get; private set; }
        public bool YouTubeConnected { get; private set; }
        public bool FacebookConnected { get; private set; }

        // Twitch (IRC sobre WebSocket)
        private ClientWebSocket?    _ws;
        private CancellationTokenSource? _cts;
        private string _twitchChannel = "";

        // YouTube (polling API)
        private string _ytApiKey    = "";
        private string _ytChatId    = "";
        private string _ytPageToken = "";
        private System.Timers.Timer? _ytTimer;
        private int _ytFailCount;
        private int _ytPolling;

        // Facebook Live comments (polling Graph API)
        private string _fbVideoId = "";
        private string _fbToken   = "";
        private string _fbAfter   = "";
        private System.Timers.Timer? _fbTimer;
        private int _fbFailCount;
        private int _fbPolling;

        // Estado: quiénes están muteados o baneados en esta sesión
        private readonly HashSet<string> _mutedUsers  = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _bannedUsers = new(StringComparer.OrdinalIgnoreCase);
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        private ChatService() { }

        // ── Twitch ────────────────────────────────────────────────────

        public async Task ConnectTwitchAsync(string channel)
        {
            if (TwitchConnected) await DisconnectTwitchAsync();

            _twitchChannel = channel.TrimStart('#').ToLower().Trim();
            if (string.IsNullOrEmpty(_twitchChannel)) return;

            _cts = new CancellationTokenSource();
            _ws  = new ClientWebSocket();

            await _ws.ConnectAsync(
                new Uri("wss://irc-ws.chat.twitch.tv:443"),
                _cts.Token);

            TwitchConnected = true;

            // Autenticación anónima de Twitch IRC
            await TwitchSendAsync("PASS SCHMOOPIIE");
            await TwitchSendAsync("NICK justinfan12345");
            await TwitchSendAsync($"JOIN #{_twitchChannel}");

            StatusChanged?.Invoke("twitch:connected");
            _ = TwitchReceiveLoopAsync(_cts.Token);
        }

        public async Task DisconnectTwitchAsync()
        {
            TwitchConnected = false;
            _cts?.Cancel();
            try
            {
                if (_ws?.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "bye", CancellationToken.None);
            }
            catch { /* ignore */ }
            _ws?.Dispose();
            _ws  = null;
            _cts = null;
            StatusChanged?.Invoke("twitch:disconnected");
        }

        private async Task TwitchSendAsync(string line)
        {
            if (_ws?.State != WebSocketState.Open) return;
            byte[] buf = Encoding.UTF8.GetBytes(line + "\r\n");
            await _ws.SendAsync(buf, WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private async Task TwitchReceiveLoopAsync(CancellationToken ct)
        {
            byte[] buf = new byte[8192];
            var sb = new StringBuilder();
            try
            {
                while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
                {
                    var result = await _ws.ReceiveAsync(buf, ct);
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    sb.Append(Encoding.UTF8.GetString(buf, 0, result.Count));
                    if (!result.EndOfMessage) continue;

                    string raw = sb.ToString();
                    sb.Clear();

                    foreach (string line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        ProcessTwitchLine(line.Trim());
                }
            }
            catch (OperationCanceledException) { /* desconexión limpia */ }
            catch { /* error de red */ }
            finally
            {
                TwitchConnected = false;
                StatusChanged?.Invoke("twitch:disconnected");
            }
        }

        private void ProcessTwitchLine(string line)
        {
            // PING obligatorio para mantener la sesión abierta
            if (line.StartsWith("PING"))
            {
                _ = TwitchSendAsync("PONG :tmi.twitch.tv");
                return;
            }

            var m = TwitchPrivMsg.Match(line);
            if (!m.Success) return;

            string user = m.Groups[1].Value;
            string text = m.Groups[2].Value;

            if (_bannedUsers.Contains(user) || _mutedUsers.Contains(user)) return;

            MessageReceived?.Invoke(new ChatMessage(
                Platform:  "Twitch",
                User:      user,
                Text:      text,
                Color:     "#9146FF",
                Icon:      "T",
                Time:      DateTime.Now
            ));
        }

        // ── YouTube Live Chat ─────────────────────────────────────────

        public async Task ConnectYouTubeFromVideoAsync(string videoUrlOrId, string apiKey)
        {
            DisconnectYouTube();
            _ytApiKey = apiKey.Trim();

            string videoId = ExtractYouTubeVideoId(videoUrlOrId);
            if (string.IsNullOrEmpty(videoId))
            {
                StatusChanged?.Invoke("youtube:error:URL o ID de video no reconocido. Pega la URL completa del directo o el ID de 11 caracteres.");
                return;
            }

            try
            {
                string url = $"https://www.googleapis.com/youtube/v3/videos" +
                             $"?id={Uri.EscapeDataString(videoId)}" +
                             $"&part=liveStreamingDetails" +
                             $"&key={Uri.EscapeDataString(_ytApiKey)}";

                string json = await _http.GetStringAsync(url);
                var root = JsonNode.Parse(json);

                if (root?["error"] is JsonNode err)
                {
                    string msg = err["message"]?.GetValue<string>() ?? "Error de API";
                    StatusChanged?.Invoke($"youtube:error:{msg}");
                    return;
                }

                var items = root?["items"]?.AsArray();
                string? chatId = items?.Count > 0
                    ? items[0]?["liveStreamingDetails"]?["activeLiveChatId"]?.GetValue<string>()
                    : null;

                if (string.IsNullOrEmpty(chatId))
                {
                    StatusChanged?.Invoke("youtube:error:No se encontró un chat activo para ese video. ¿El directo está en vivo ahora mismo?");
                    return;
                }

                ConnectYouTube(chatId, _ytApiKey);
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"youtube:error:{ex.Message}");
            }
        }

        private static string ExtractYouTubeVideoId(string input)
        {
            input = input.Trim();

            var m = Regex.Match(input, @"[?&]v=([A-Za-z0-9_\-]{11})");
            if (m.Success) return m.Groups[1].Value;

            m = Regex.Match(input, @"youtu\.be/([A-Za-z0-9_\-]{11})");
            if (m.Success) return m.Groups[1].Value;

            m = Regex.Match(input, @"youtube\.com/live/([A-Za-z0-9_\-]{11})");
            if (m.Success) return m.Groups[1].Value;

            if (Regex.IsMatch(input, @"^[A-Za-z0-9_\-]{11}$"))
                return input;

            return "";
        }

        public void ConnectYouTube(string liveChatId, string apiKey)
        {
            DisconnectYouTube();

            _ytChatId    = liveChatId.Trim();
            _ytApiKey    = apiKey.Trim();
            _ytPageToken = "";
            _ytFailCount = 0;

            if (string.IsNullOrEmpty(_ytChatId) || string.IsNullOrEmpty(_ytApiKey))
                return;

            YouTubeConnected = true;

            // Polling cada 8 s
            _ytTimer = new System.Timers.Timer(8000) { AutoReset = true };
            _ytTimer.Elapsed += async (_, _) => await PollYouTubeAsync();
            _ytTimer.Start();

            StatusChanged?.Invoke("youtube:connected");
            _ = PollYouTubeAsync();   // primera lectura inmediata
        }

        public void DisconnectYouTube()
        {
            YouTubeConnected = false;
            _ytTimer?.Stop();
            _ytTimer?.Dispose();
            _ytTimer = null;
            StatusChanged?.Invoke("youtube:disconnected");
        }

        private async Task PollYouTubeAsync()
        {
            if (!YouTubeConnected || string.IsNullOrEmpty(_ytChatId)) return;
            // Reentrancia: si el poll anterior seguía en vuelo (red lenta),
            // se salta este tick en vez de apilar más pedidos.
            if (Interlocked.CompareExchange(ref _ytPolling, 1, 0) != 0) return;
            try
            {
            try
            {
                string url = $"https://www.googleapis.com/youtube/v3/liveChat/messages" +
                             $"?liveChatId={Uri.EscapeDataString(_ytChatId)}" +
                             $"&part=snippet,authorDetails" +
                             $"&key={Uri.EscapeDataString(_ytApiKey)}" +
                             (string.IsNullOrEmpty(_ytPageToken)
                                 ? ""
                                 : $"&pageToken={Uri.EscapeDataString(_ytPageToken)}");

                string json = await _http.GetStringAsync(url);
                _ytFailCount = 0;
                var   root  = JsonNode.Parse(json);

                if (root?["error"] is JsonNode err)
                {
                    string msg = err["message"]?.GetValue<string>() ?? "Error de API";
                    YouTubeConnected = false;
                    _ytTimer?.Stop();
                    StatusChanged?.Invoke($"youtube:error:{msg}");
                    return;
                }

                _ytPageToken = root?["nextPageToken"]?.GetValue<string>() ?? "";

                var items = root?["items"]?.AsArray();
                if (items is null) return;

                foreach (var item in items)
                {
                    string user    = item?["authorDetails"]?["displayName"]?.GetValue<string>() ?? "Usuario";
                    string? text   = item?["snippet"]?["displayMessage"]?.GetValue<string>() ?? "";

                    if (string.IsNullOrWhiteSpace(text)) continue;
                    if (_bannedUsers.Contains(user) || _mutedUsers.Contains(user)) continue;

                    MessageReceived?.Invoke(new ChatMessage(
                        Platform:  "YouTube",
                        User:      user,
                        Text:      text,
                        Color:     "#FF0000",
                        Icon:      "▶",
                        Time:      DateTime.Now
                    ));
                }
            }
            catch
            {
                // Un poll fallido no corta la conexión: seguimos hasta 3 fallas
                // seguidas, después damos por perdida la conexión.
                if (++_ytFailCount < 3) return;
                YouTubeConnected = false;
                _ytTimer?.Stop();
                StatusChanged?.Invoke("youtube:error:Se perdió la conexión (revisá tu internet)");
            }
            }
            finally { Volatile.Write(ref _ytPolling, 0); }
        }

        // ── Facebook Live comments ────────────────────────────────────
        // Polling del live_comments del video (mismo patrón que
        // YouTube: un tick cada 8 s, lectura incremental con el cursor 'after').
        public void ConnectFacebook(string videoId, string accessToken)
        {
            DisconnectFacebook();
            _fbVideoId = videoId.Trim();
            _fbToken   = accessToken.Trim();
            _fbAfter   = "";
            _fbFailCount = 0;
            if (string.IsNullOrEmpty(_fbVideoId) || string.IsNullOrEmpty(_fbToken)) return;

            FacebookConnected = true;
            _fbTimer = new System.Timers.Timer(8000) { AutoReset = true };
            _fbTimer.Elapsed += async (_, _) => await PollFacebookAsync();
            _fbTimer.Start();

            StatusChanged?.Invoke("facebook:connected");
            _ = PollFacebookAsync();
        }

        public void DisconnectFacebook()
        {
            FacebookConnected = false;
            _fbTimer?.Stop();
            _fbTimer?.Dispose();
            _fbTimer = null;
            if (_fbVideoId.Length > 0) StatusChanged?.Invoke("facebook:disconnected");
        }

        private async Task PollFacebookAsync()
        {
            if (!FacebookConnected || string.IsNullOrEmpty(_fbVideoId)) return;
            if (Interlocked.CompareExchange(ref _fbPolling, 1, 0) != 0) return;
            try
            {
            try
            {
                string after = string.IsNullOrEmpty(_fbAfter)
                    ? "" : "&after=" + Uri.EscapeDataString(_fbAfter);
                string url = $"https://graph.facebook.com/v18.0/{Uri.EscapeDataString(_fbVideoId)}/live_comments" +
                             $"?fields=from,message,created_time" +
                             $"&access_token={Uri.EscapeDataString(_fbToken)}{after}";

                string json = await _http.GetStringAsync(url);
                _fbFailCount = 0;
                var root = JsonNode.Parse(json);

                if (root?["error"] is JsonNode)
                {
                    // El stream se cayo (o el token expiro): paramos.
                    FacebookConnected = false;
                    _fbTimer?.Stop();
                    StatusChanged?.Invoke("facebook:disconnected");
                    return;
                }

                _fbAfter = root?["paging"]?["cursors"]?["after"]?.GetValue<string>() ?? _fbAfter;

                var items = root?["data"]?.AsArray();
                if (items is null) return;

                foreach (var item in items)
                {
                    string user = item?["from"]?["name"]?.GetValue<string>() ?? "Usuario";
                    string text = item?["message"]?.GetValue<string>() ?? "";

                    if (string.IsNullOrWhiteSpace(text)) continue;
                    if (_bannedUsers.Contains(user) || _mutedUsers.Contains(user)) continue;

                    MessageReceived?.Invoke(new ChatMessage(
                        Platform:  "Facebook",
                        User:      user,
                        Text:      text,
                        Color:     "#1877F2",
                        Icon:      "f",
                        Time:      DateTime.Now
                    ));
                }
            }
            catch
            {
                if (++_fbFailCount < 3) return;
                FacebookConnected = false;   // se corto el stream o hay requisitos pendientes
                _fbTimer?.Stop();
                StatusChanged?.Invoke("facebook:disconnected");
            }
            }
            finally { Volatile.Write(ref _fbPolling, 0); }
        }

        // ── Muteo global por usuario ──────────────────────────────────

        public void MuteUser(string user)   => _mutedUsers.Add(user);
        public void UnmuteUser(string user) => _mutedUsers.Remove(user);
        public void BanUser(string user)    => _bannedUsers.Add(user);
        public void UnbanUser(string user)  => _bannedUsers.Remove(user);
        public bool IsMuted(string user)    => _mutedUsers.Contains(user);
        public bool IsBanned(string user)   => _bannedUsers.Contains(user);

        public int MutedCount  => _mutedUsers.Count;
        public int BannedCount => _bannedUsers.Count;
        public void ClearBanned() => _bannedUsers.Clear();
        public void ClearMuted()  => _mutedUsers.Clear();

        public void Dispose()
        {
            _cts?.Cancel();
            _ws?.Dispose();
            _ytTimer?.Dispose();
            _fbTimer?.Dispose();
            _http.Dispose();
        }
    }
}
