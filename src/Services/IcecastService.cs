/*
 * Streams audio to an Icecast or SHOUTcast server as a source client over a raw TCP socket.
 * ConnectAsync stores the connection parameters and retries ConnectInternalAsync, which opens the
 * socket and then runs the SHOUTcast v1 password handshake or, for every other server type, an
 * HTTP PUT handshake. Once a handshake sets _connected, callers push encoded audio with
 * SendAudioAsync; a failed write clears _connected and rethrows, and ReconnectAsync can then reuse
 * the stored parameters. Status and error text go out through the StatusChanged and ErrorOccurred
 * events, while song metadata is pushed separately over HTTP by UpdateMetadataAsync.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

using Serilog;

namespace StreamBoss.Services;

public class IcecastService : IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _connected;
    private string _serverType = "Icecast";  // "Icecast" | "SHOUTcast v1" | "SHOUTcast v2"
    private int _streamId = 1;            // SHOUTcast v2: source stream ID
    private int _bitrateKbps = 128;     // configurable icy-br / ice-bitrate
    
    public bool IsConnected => _connected;
    /// <summary>
    /// Values of zero or less fall back to 128. The value is read while the handshake headers are
    /// built, so it must be set before ConnectAsync or ReconnectAsync to take effect.
    /// </summary>
    public int BitrateKbps { get => _bitrateKbps; set => _bitrateKbps = value > 0 ? value : 128; }
    
    public event Action<string>? StatusChanged;
    public event Action<string>? ErrorOccurred;
    
    /// <summary>
    /// Filled by ConnectAsync and reused by ReconnectAsync; _host stays null until the first
    /// ConnectAsync call.
    /// </summary>
    private string? _host;
    private int _port;
    private string? _mountpoint;
    private string? _password;
    private string? _username;
    private string? _contentType;

    public async Task<bool> ConnectAsync(string host, int port, string mountpoint, string password,
        string username = "source", string contentType = "audio/mpeg",
        string serverType = "Icecast", int streamId = 1,
        int maxAttempts = 3, int retryDelayMs = 1000)
    {
        _host = host;
        _port = port;
        // A blank mountpoint becomes the root path "/".
        _mountpoint = string.IsNullOrWhiteSpace(mountpoint) ? "/" : mountpoint;
        _password = password;
        _username = username;
        _contentType = contentType;
        _serverType = serverType;
        _streamId = streamId > 0 ? streamId : 1;

        // Worked example with the defaults of 3 attempts and 1000 ms: attempt 1 fails and the loop
        // waits 1000 ms, attempt 2 fails and it waits 2000 ms, attempt 3 fails and false is
        // returned with no further wait. The socket is closed between attempts because each
        // attempt creates a fresh TcpClient.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (await ConnectInternalAsync(CancellationToken.None))
                return true;

            if (attempt < maxAttempts)
            {
                CloseSocket();
                await Task.Delay(retryDelayMs * attempt);
            }
        }
        return false;
    }
    
    private async Task<bool> ConnectInternalAsync(CancellationToken ct)
    {       
       try
       {
           // A new TcpClient is assigned over the previous one on every attempt; the retry path in
           // ConnectAsync and the ReconnectAsync path both call CloseSocket before getting here.
           _client = new TcpClient();
           _client.Client.SetSocketOption(
               SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
           // NoDelay turns off Nagle batching, so small audio writes are sent at once, and
           // keep-alive lets the OS detect a dead peer on an idle link.
           _client.NoDelay = true;
           _client.SendBufferSize = 4096;

           // The linked source limits only the TCP connect to 8 seconds while still honouring the
           // caller's token; when it expires, an OperationCanceledException is thrown and the
           // catch below turns it into a failed attempt.
           using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
           connectCts.CancelAfter(TimeSpan.FromSeconds(8));
           await _client.ConnectAsync(_host!, _port, connectCts.Token);
           // The stream is shared by both handshakes and by SendAudioAsync. Only the exact string
           // "SHOUTcast v1" takes the password-line protocol; "SHOUTcast v2", "Icecast" and any
           // other value use the HTTP PUT handshake.
           _stream = _client.GetStream();

            // ── Handshake según tipo de servidor ──────────────────────
            return _serverType == "SHOUTcast v1"
                ? await ConnectShoutcastV1Async(ct)
                : await ConnectIcecastAsync(ct);
       }
       catch(Exception ex)
       {
           // Any failure in the connect or in the handshake, including the connect timeout, ends
           // here: it is logged, reported through ErrorOccurred and returned as false so that
           // ConnectAsync can retry.
           Log.Warning(ex, "IcecastService: fallo de conexión a {Host}:{Port}", _host, _port);
           ErrorOccurred?.Invoke(ex.Message);
           _connected = false;
           return false;
       }
    }
    
    private async Task<bool> ConnectIcecastAsync(CancellationToken ct)
    {
        // The Basic auth value is username:password, UTF-8 encoded and then Base64 encoded.
        var credentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{_username}:{_password}"));

        string mp = string.IsNullOrWhiteSpace(_mountpoint) ? "/" : _mountpoint!;

        // libshout 2.4.6 sends one header per line. Expect: 100-continue is
        // intentionally omitted because Icecast/KickDSP expects PUT + Basic auth
        // followed immediately by the audio stream metadata.
        bool sendShoutcastFields =
            _serverType == "SHOUTcast" || _serverType == "SHOUTcast v2" || _serverType == "SonicPanel";

        // The headers end with an empty line. The SHOUTcast-style server types get icy-* fields
        // and every other type gets ice-* fields; both sets carry the current bitrate.
        string request =
            $"PUT {mp} HTTP/1.0\r\n" +
            $"Authorization: Basic {credentials}\r\n" +
            $"Host: {_host}:{_port}\r\n" +
            $"User-Agent: libshout/2.4.6\r\n" +
            $"Accept: */*\r\n" +
            $"Content-Type: {_contentType}\r\n" +
            (sendShoutcastFields
                ? $"icy-name: StreamBoss Radio\r\nicy-genre: Mixed\r\nicy-br: {_bitrateKbps}\r\nicy-pub: 0\r\n"
                : $"ice-name: StreamBoss Radio\r\nice-genre: Mixed\r\nice-bitrate: {_bitrateKbps}\r\nice-public: 0\r\n") +
            "\r\n";

        var requestBytes = Encoding.ASCII.GetBytes(request);

        await _stream!.WriteAsync(requestBytes, 0, requestBytes.Length, ct);
        await _stream.FlushAsync(ct);
        
        var buffer = new byte[2048];
        var sb     = new StringBuilder();
        
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // Reads until the blank line that ends the response headers, until end of stream, or
            // until the 10 second timeout. The timeout is swallowed, so whatever arrived so far is
            // still judged below. The whole accumulated text is rescanned on each pass.
            while (!sb.ToString().Contains("\r\n\r\n"))
            {
                int n = await _stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
                if (n == 0) break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
        }
        catch (OperationCanceledException) { }

        string response = sb.ToString();
        Log.Debug("[IcecastService] Server response: {Response}", response.Trim());

        // Success is a substring test on the raw reply, so a status line with "200 OK" passes. Any
        // other status, an empty reply or a timeout fails, and the full reply text is then
        // reported through StatusChanged.
        _connected = response.Contains("200 OK") || response.Contains("200 Continue");
        StatusChanged?.Invoke(_connected ? "Conectado" : $"Error: {response.Trim()}");
        return _connected;
    }
    
    private async Task<bool> ConnectShoutcastV1Async(CancellationToken ct)
    {
        // SHOUTcast v1 opens with the password alone on one line and sends no HTTP request.
        var contentIdBytes = Encoding.ASCII.GetBytes(_password + "\r\n");
        await _stream!.WriteAsync(contentIdBytes, 0, contentIdBytes.Length, ct);
        await _stream.FlushAsync(ct);

        var buf = new byte[256];
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(TimeSpan.FromSeconds(10));
        int n;
        // A single read of up to 256 bytes is taken as the whole acknowledgement. If the server
        // closes without sending data, n is 0, the text is empty and the check below fails.
        try { n = await _stream.ReadAsync(buf, 0, buf.Length, readCts.Token); }
        catch (OperationCanceledException)
        {
            _connected = false;
            StatusChanged?.Invoke("Error SHOUTcast: timeout sin respuesta");
            return false;
        }

        string ack = Encoding.ASCII.GetString(buf, 0, n);
        Log.Debug("[IcecastService] SHOUTcast v1 response: {Response}", ack.Trim());

        // Any reply that contains "OK" counts as accepted.
        if (!ack.Contains("OK"))
        {
            _connected = false;
            StatusChanged?.Invoke($"Error SHOUTcast: {ack.Trim()}");
            return false;
        }

        // Enviar cabeceras ICY
        string headers =
            $"icy-name:StreamBoss Radio\r\n" +
            $"icy-genre:Mixed\r\n" +
            $"icy-url:http://radio.example\r\n" +
            $"icy-pub:0\r\n" +
            $"icy-br:{_bitrateKbps}\r\n" +
            $"\r\n";
        // After the ICY headers and their closing blank line the server expects raw audio, which
        // SendAudioAsync writes to the same stream.
        var headersBytes = Encoding.ASCII.GetBytes(headers);
        await _stream.WriteAsync(headersBytes, 0, headersBytes.Length, ct);
        await _stream.FlushAsync(ct);

        _connected = true;
        StatusChanged?.Invoke("Conectado");
        return true;
    }
    
    public async Task SendAudioAsync(byte[] data, CancellationToken ct = default)
    {
        // The data is dropped silently when no handshake has succeeded or after a failed write, so
        // callers must watch IsConnected or call ReconnectAsync themselves.
        if (!_connected || _stream == null) return;
        try
        {
            await _stream.WriteAsync(data, 0, data.Length, ct);
        }
        catch (Exception ex)
        {
            // Clearing the flag before rethrowing turns later calls into no-ops until a reconnect
            // succeeds.
            _connected = false;
            ErrorOccurred?.Invoke(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Closes the broken socket and opens a new connection with the same parameters.
    /// Returns true if the handshake succeeds.
    /// </summary>
    public async Task<bool> ReconnectAsync(CancellationToken ct = default)
    {
        if (_host == null) return false;   // never connected before
        CloseSocket();
        // Only this pause honours cancellation. A single connect attempt follows, with no retry
        // loop as in ConnectAsync.
        try { await Task.Delay(500, ct); } catch (OperationCanceledException) { return false; }
        return await ConnectInternalAsync(ct);
    }
    
    /// <summary>
    /// One HttpClient shared by every instance for metadata requests.
    /// </summary>
    private static readonly HttpClient _metaHttp = new();

    /// <summary>
    /// Uses its own host, port, mount and password arguments instead of the stored connection
    /// values, and always authenticates as user admin.
    /// </summary>
    public async Task UpdateMetadataAsync(string host, int port, string mountpoint,
        string password, string title, string artist)
    {
        try
        {
            // Artist and title become one escaped song value; for example, artist "A" and title
            // "B" give "A%20-%20B". The response status is not checked and any exception is
            // swallowed.
            string label = Uri.EscapeDataString($"{artist} - {title}");
            string url     = $"http://{host}:{port}/admin/metadata?mount={mountpoint}&mode=updinfo&song={label}";
            string auth    = Convert.ToBase64String(Encoding.UTF8.GetBytes($"admin:{password}"));
            using var req  = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
            await _metaHttp.SendAsync(req);
        }
        catch { /* metadata update is best-effort */ }
    }

    public void Disconnect()
    {
        _connected = false;
        CloseSocket();
        StatusChanged?.Invoke("Desconectado");
    }

    /// <summary>
    /// Closes the stream and client without setting them to null, so Dispose later disposes the
    /// same objects.
    /// </summary>
    private void CloseSocket()
    {
        try { _stream?.Close(); }  catch { /* socket cleanup is best-effort */ }
        try { _client?.Close(); }  catch { /* socket cleanup is best-effort */ }
    }

    public void Dispose()
    {
        // Disconnect runs first, so StatusChanged still fires during disposal.
        Disconnect();
        _stream?.Dispose();
        _client?.Dispose();
    }
}
