using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using StreamBoss.Services;

namespace StreamBoss.Tests;

// Servicios sin WPF que mueven las pantallas de la mitad B (Redes Sociales / Chat en vivo,
// Comerciales, Oyentes). CommercialsSchedulerService crea un DispatcherTimer (WPF) en el
// constructor y se suscribe al motor: aquí no se puede instanciar, así que de Comerciales se
// prueban las reglas del spot (SpotItem) y su archivo (SpotData). IcecastStatsService (el
// botón "Desconectar" de Oyentes) también crea un DispatcherTimer.

/// <summary>
/// Redes Sociales / Chat en vivo: ChatService convierte lo que manda cada plataforma en un
/// ChatMessage. Las direcciones de Twitch y YouTube están fijas en el servicio: a Twitch se le da
/// la línea IRC por el método que llama su bucle de recepción, y a YouTube se le apunta su
/// HttpClient a un servidor en 127.0.0.1 que corre la prueba.
/// </summary>
public class ChatScreenTests
{
    private static readonly ChatService Chat = ChatService.Instance;

    internal static void TwitchLine(string line) =>
        typeof(ChatService).GetMethod("ProcessTwitchLine", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Chat, new object[] { line });

    private static List<ChatMessage> Collect(Action feed)
    {
        var got = new List<ChatMessage>();
        void On(ChatMessage m) { lock (got) got.Add(m); }
        ChatService.MessageReceived += On;
        try { feed(); }
        finally { ChatService.MessageReceived -= On; }
        return got;
    }

    [Fact]
    public void TwitchPrivmsgBecomesAChatMessageAndOtherIrcLinesDoNot()
    {
        var before = DateTime.Now;
        var got = Collect(() =>
        {
            TwitchLine(":tmi.twitch.tv 001 justinfan12345 :Welcome, GLHF!");
            TwitchLine(":justinfan12345!justinfan12345@justinfan12345.tmi.twitch.tv JOIN #mi_emisora");
            TwitchLine("PING :tmi.twitch.tv");
            TwitchLine(":oyente_1!oyente_1@oyente_1.tmi.twitch.tv PRIVMSG #mi_emisora :¡Saludos desde Cali! :)");
        });

        var m = Assert.Single(got);
        Assert.Equal(("Twitch", "oyente_1", "¡Saludos desde Cali! :)", "#9146FF", "T"),
                     (m.Platform, m.User, m.Text, m.Color, m.Icon));
        Assert.InRange(m.Time, before, DateTime.Now);
    }

    [Fact]
    public void SilenciarYBanearDropTheUsersMessages()
    {
        Chat.MuteUser("ruidoso");
        Chat.BanUser("troll");
        try
        {
            var got = Collect(() =>
            {
                TwitchLine(":ruidoso!ruidoso@ruidoso.tmi.twitch.tv PRIVMSG #radio :AAAA");
                TwitchLine(":TROLL!troll@troll.tmi.twitch.tv PRIVMSG #radio :spam");   // sin distinguir mayúsculas
                TwitchLine(":ana!ana@ana.tmi.twitch.tv PRIVMSG #radio :hola");
            });
            Assert.Equal("ana", Assert.Single(got).User);
            Assert.Equal((1, 1), (Chat.MutedCount, Chat.BannedCount));
        }
        finally { Chat.ClearMuted(); Chat.ClearBanned(); }
    }

    [Fact]
    public async Task YouTubePollTurnsChatItemsIntoMessagesAndAnApiErrorEndsTheConnection()
    {
        // YouTube responde los errores de la API con su código HTTP (403 al agotarse la cuota) y el motivo en el JSON.
        using var server = new LoopbackHttp(query => query.Contains("liveChatId=chat-ok")
            ? (200, """
                    {"nextPageToken":"p2","items":[
                      {"snippet":{"displayMessage":"Buenas tardes"},"authorDetails":{"displayName":"María"}},
                      {"snippet":{"displayMessage":"   "},"authorDetails":{"displayName":"Vacío"}}]}
                    """)
            : (403, """{"error":{"code":403,"message":"La cuota se agotó"}}"""));

        var http = typeof(ChatService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var original = http.GetValue(Chat);
        using var loopback = new HttpClient(new ToLoopback(server.Port));
        http.SetValue(Chat, loopback);
        var message = new TaskCompletionSource<ChatMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var error = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnMessage(ChatMessage m) => message.TrySetResult(m);
        void OnStatus(string s) { if (s.StartsWith("youtube:error:")) error.TrySetResult(s); }
        ChatService.MessageReceived += OnMessage;
        ChatService.StatusChanged += OnStatus;
        try
        {
            Chat.ConnectYouTube("chat-ok", "clave-1");
            var m = await message.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(("YouTube", "María", "Buenas tardes", "#FF0000"), (m.Platform, m.User, m.Text, m.Color));
            Assert.Contains("liveChatId=chat-ok", server.Queries[0]);
            Assert.Contains("key=clave-1", server.Queries[0]);
            Assert.True(Chat.YouTubeConnected);

            var polling = typeof(ChatService).GetField("_ytPolling", BindingFlags.NonPublic | BindingFlags.Instance)!;
            Assert.True(SpinWait.SpinUntil(() => (int)polling.GetValue(Chat)! == 0, 5000));   // terminó la primera lectura
            Chat.ConnectYouTube("chat-sin-cuota", "clave-1");
            Assert.Equal("youtube:error:La cuota se agotó", await error.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.False(Chat.YouTubeConnected);
        }
        finally
        {
            ChatService.MessageReceived -= OnMessage;
            ChatService.StatusChanged -= OnStatus;
            Chat.DisconnectYouTube();
            http.SetValue(Chat, original);
        }
    }

    /// <summary>Manda cada pedido al mismo camino y consulta en 127.0.0.1.</summary>
    private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>Servidor HTTP en 127.0.0.1 que responde código y JSON según la consulta.</summary>
    private sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Port { get; }
        public List<string> Queries { get; } = new();

        public LoopbackHttp(Func<string, (int Status, string Json)> respond)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    var query = Uri.UnescapeDataString(ctx.Request.Url!.Query);
                    lock (Queries) Queries.Add(query);
                    var (status, json) = respond(query);
                    var body = Encoding.UTF8.GetBytes(json);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}

/// <summary>Oyentes: "Limpiar baneadas" vacía la lista de baneados de ChatService.</summary>
public class ListenersScreenTests
{
    [Fact]
    public void LimpiarBaneadasLetsBannedUsersBackIn()
    {
        var chat = ChatService.Instance;
        chat.BanUser("vetado");
        chat.MuteUser("callado");
        var got = new List<ChatMessage>();
        void On(ChatMessage m) => got.Add(m);
        ChatService.MessageReceived += On;
        try
        {
            chat.ClearBanned();

            ChatScreenTests.TwitchLine(":vetado!vetado@vetado.tmi.twitch.tv PRIVMSG #radio :volví");
            ChatScreenTests.TwitchLine(":callado!callado@callado.tmi.twitch.tv PRIVMSG #radio :...");

            Assert.Equal(0, chat.BannedCount);
            Assert.Equal("vetado", Assert.Single(got).User);      // los silenciados siguen silenciados
        }
        finally
        {
            ChatService.MessageReceived -= On;
            chat.ClearMuted();
        }
    }
}

/// <summary>Comerciales: cuándo suena un spot y cómo vuelve de commercials.json.</summary>
public class CommercialsScreenTests
{
    private static TimeSpan Wrap(TimeSpan t) =>
        TimeSpan.FromTicks(((t.Ticks % TimeSpan.TicksPerDay) + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);

    [Fact]
    public void SpotPlaysOnlyOnItsDaysHoursAndValidity()
    {
        var now = DateTime.Now;
        var t = now.TimeOfDay;
        var h = TimeSpan.FromHours(1);
        SpotItem Spot(List<DayOfWeek>? days = null, TimeSpan? from = null, TimeSpan? to = null,
                      DateTime? dateFrom = null, DateTime? dateTo = null) =>
            new("Cuña", "/spots/cuna.mp3", TimeSpan.FromSeconds(30), Days: days, TimeStart: from, TimeEnd: to,
                DateFrom: dateFrom, DateTo: dateTo);

        var always = Spot();
        var inHours = Spot(from: Wrap(t - h), to: Wrap(t + h));           // cruza la medianoche si toca
        var laterToday = Spot(from: Wrap(t + h), to: Wrap(t + 2 * h));
        var overnightNow = Spot(from: Wrap(t - h), to: Wrap(t - 2 * h));  // p.ej. 22:00-02:00: fuera solo 2 h antes
        var otherDays = Spot(days: Enum.GetValues<DayOfWeek>().Where(d => d != now.DayOfWeek).ToList());
        var startsTomorrow = Spot(dateFrom: now.Date.AddDays(1));
        var endedYesterday = Spot(dateTo: now.Date.AddDays(-1));
        var lastDay = Spot(dateFrom: now.Date.AddDays(-3), dateTo: now.Date);

        Assert.Equal(
            new[] { (true, "Activo"), (true, "Activo"), (false, "Fuera de horario"), (true, "Activo"),
                    (false, "Fuera de horario"), (false, "Programado"), (false, "Expirado"), (true, "Activo") },
            new[] { always, inHours, laterToday, overnightNow, otherDays, startsTomorrow, endedYesterday, lastDay }
                .Select(s => (s.IsEligibleNow(), s.StatusText)).ToArray());
    }

    [Fact]
    public void CommercialsFileKeepsEverySpotFieldAndOlderFilesLoadWithDefaults()
    {
        // SpotData es interno: se llega por reflexión, como lo escribe Save y lo lee Load.
        var spotData = typeof(SpotItem).Assembly.GetType("StreamBoss.Services.SpotData", throwOnError: true)!;
        var listType = typeof(List<>).MakeGenericType(spotData);
        object Prop(object o, string name) => spotData.GetProperty(name)!.GetValue(o)!;

        var saved = (System.Collections.IList)Activator.CreateInstance(listType)!;
        saved.Add(Activator.CreateInstance(spotData, "Panadería", "/spots/pan.mp3", 31_500L, 7, "Both", "Pan Rico", "Alta",
            new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Friday }, new TimeSpan(22, 0, 0), new TimeSpan(2, 30, 0),
            new DateTime(2026, 1, 1), new DateTime(2026, 12, 31))!);
        var file = Path.Combine(TestFiles.NewDir(), "commercials.json");
        File.WriteAllText(file, JsonSerializer.Serialize(saved, listType, new JsonSerializerOptions { WriteIndented = true }));

        var loaded = (System.Collections.IList)JsonSerializer.Deserialize(File.ReadAllText(file), listType)!;
        var d = loaded[0]!;
        Assert.Equal(("Panadería", "/spots/pan.mp3", 31_500L, 7, "Both", "Pan Rico", "Alta"),
            ((string)Prop(d, "Name"), (string)Prop(d, "Path"), (long)Prop(d, "DurationMs"), (int)Prop(d, "PlayCount"),
             (string)Prop(d, "Target"), (string)Prop(d, "Sponsor"), (string)Prop(d, "Priority")));
        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Friday }, (List<DayOfWeek>)Prop(d, "Days"));
        Assert.Equal((new TimeSpan(22, 0, 0), new TimeSpan(2, 30, 0), new DateTime(2026, 1, 1), new DateTime(2026, 12, 31)),
            ((TimeSpan?)Prop(d, "TimeStart"), (TimeSpan?)Prop(d, "TimeEnd"), (DateTime?)Prop(d, "DateFrom"), (DateTime?)Prop(d, "DateTo")));

        // Un archivo de antes de destino/prioridad/horarios: el spot vuelve para la radio, prioridad normal, sin límites.
        var old = (System.Collections.IList)JsonSerializer.Deserialize(
            """[{"Name":"Viejo","Path":"/spots/viejo.mp3","DurationMs":15000,"PlayCount":3}]""", listType)!;
        var o = old[0]!;
        Assert.Equal(("Radio", "", "Normal"), ((string)Prop(o, "Target"), (string)Prop(o, "Sponsor"), (string)Prop(o, "Priority")));
        Assert.Null(spotData.GetProperty("Days")!.GetValue(o));
        Assert.Null(spotData.GetProperty("TimeStart")!.GetValue(o));
    }
}
