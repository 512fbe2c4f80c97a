/*
 * Stands in for an Icecast server on a loopback port chosen by the OS. Each connection is served
 * on its own task, which reads until the blank line that ends the headers. GET /admin/metadata is
 * logged, answered with 200 and signalled through MetadataArrived. Any other request is logged as
 * a source request and answered 401 without matching Basic credentials. Otherwise it gets 200, and
 * every later byte is appended to the body until the client closes or Dispose cancels, which then
 * sets SourceClosed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StreamBoss.Tests;

/// <summary>
/// Servidor Icecast mínimo en 127.0.0.1 para las pruebas: acepta un PUT/SOURCE con la
/// contraseña dada (responde como Icecast: 200 OK o 401), guarda lo que llega detrás y
/// atiende /admin/metadata.
/// </summary>
internal sealed class FakeIcecast : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Port reads back once the listener has started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _password;
    private readonly CancellationTokenSource _cts = new();
    private readonly MemoryStream _body = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public List<string> SourceRequests { get; } = new();
    public List<string> MetadataRequests { get; } = new();
    /// <summary>
    /// The count starts at 0 and is released once per metadata request, so a waiter continues only
    /// after one has been answered.
    /// </summary>
    public SemaphoreSlim MetadataArrived { get; } = new(0);
    public bool SourceClosed { get; private set; }

    public FakeIcecast(string password)
    {
        _password = password;
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public byte[] Body { get { lock (_body) return _body.ToArray(); } }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Dispose cancels the token and stops the listener, which makes the accept throw and
            // ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var head = new StringBuilder();
        var buf = new byte[8192];
        int n;
        // Latin-1 maps each byte to exactly one char, so any audio bytes read along with the
        // headers turn back into the same bytes later.
        while (!head.ToString().Contains("\r\n\r\n") && (n = await stream.ReadAsync(buf)) > 0)
            head.Append(Encoding.Latin1.GetString(buf, 0, n));
        string text = head.ToString();
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string request = split >= 0 ? text[..split] : text;
        // Credentials for either "source" or "admin" with the given password count as authorized.
        bool authorized = request.Contains("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:" + _password)))
                          || request.Contains("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + _password)));

        // Metadata requests are answered before any credential check, so they succeed whatever the
        // credentials are.
        if (request.StartsWith("GET /admin/metadata", StringComparison.Ordinal))
        {
            lock (MetadataRequests) MetadataRequests.Add(request.Split("\r\n")[0]);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n"));
            MetadataArrived.Release();
            return;
        }

        lock (SourceRequests) SourceRequests.Add(request);
        if (!authorized)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 401 Authentication Required\r\n\r\n"));
            return;
        }
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"));
        // Bytes after the four-byte header end that arrived in the same reads belong to the stream
        // body.
        var rest = Encoding.Latin1.GetBytes(text[(split + 4)..]);
        lock (_body) _body.Write(rest);
        try
        {
            while ((n = await stream.ReadAsync(buf, _cts.Token)) > 0)
                lock (_body) _body.Write(buf, 0, n);
        }
        catch { }
        SourceClosed = true;
    }

    public void Dispose()
    {
        // Cancelling also ends the body reads of open source connections, because they wait on the
        // same token.
        _cts.Cancel();
        _listener.Stop();
    }
}
