using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NAudio.Wave.SampleProviders;
using StreamBoss.Services;
using Xunit;

namespace StreamBoss.Tests;

// "Retransmitir otra radio". Start/Stop y la programación pasan por RadioEngineService.Instance
// (su mixer y el ducking de los decks): en Linux necesitan el sustituto de winmm de stubs/.
// La decodificación del stream (Media Foundation) es solo de Windows y no se prueba: la URL
// apunta a un puerto cerrado de 127.0.0.1, así que el lector falla en ambos sistemas.
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Monday-first order, matching the indices from Idx.
    /// </summary>
    private static readonly string[] DayNames = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };
    private readonly RadioRelayService _relay = RadioRelayService.Instance;

    /// <summary>
    /// xUnit builds a new instance for every test, so this setup runs before each test and Dispose
    /// runs after it.
    /// </summary>
    public RelayTests()
    {
        // Estado limpio: detenida y sin programación (la revisión de la programación corre al guardar).
        _relay.Stop();
        _relay.Schedule.Enabled = false;
        // The port was free a moment ago and is closed now, so connecting to it fails.
        _relay.Url = $"http://127.0.0.1:{ClosedPort()}/radio";
        _relay.Name = "Radio de prueba";
        _relay.Save();
        // Gives the schedule check started by Save time to finish before the test begins.
        Thread.Sleep(300);
    }

    public void Dispose()
    {
        _relay.Schedule.Enabled = false;
        _relay.Save();
        _relay.Stop();
    }

    private static int ClosedPort()
    {
        // Port 0 lets the system pick a free port. Stopping the listener leaves nothing listening
        // on it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static int MixerInputCount()
    {
        // Reads the private _mixer field by reflection. Renaming that field or changing its type
        // breaks this helper.
        var mixer = (MixingSampleProvider)typeof(RadioEngineService)
            .GetField("_mixer", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(RadioEngineService.Instance)!;
        return mixer.MixerInputs.Count();
    }

    private static bool WaitFor(Func<bool> cond, int ms = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end) { if (cond()) return true; Thread.Sleep(20); }
        // A last check after the deadline, so a condition that is met right at the end still
        // counts.
        return cond();
    }

    /// <summary>
    /// DayOfWeek starts at Sunday = 0. Adding 6 modulo 7 maps Monday to 0 and Sunday to 6.
    /// </summary>
    private static int Idx(DateTime d) => ((int)d.DayOfWeek + 6) % 7;

    private void SetDays(params int[] days)
    {
        for (int i = 0; i < 7; i++) _relay.Schedule.Days[i] = days.Contains(i);
    }

    [Fact]
    public void Start_y_Stop_entran_y_salen_del_mix_y_avisan()
    {
        var engine = RadioEngineService.Instance;
        _relay.AutoReconnect = true;   // con la señal caída sigue retransmitiendo (reintenta)
        int before = MixerInputCount();
        var states = new List<bool>();
        Action h = () => { lock (states) states.Add(_relay.IsRelaying); };
        _relay.StateChanged += h;
        try
        {
            _relay.Start();
            Assert.True(_relay.IsRelaying);
            // Start adds exactly one mixer input, and Stop takes it away again.
            Assert.Equal(before + 1, MixerInputCount());
            Assert.Equal(0f, engine.DeckA.Volume);          // los decks callan mientras entra la otra radio
            lock (states) Assert.Contains(true, states);

            _relay.Stop();
            Assert.False(_relay.IsRelaying);
            Assert.Equal("Detenida", _relay.StatusText);
            Assert.Equal(before, MixerInputCount());
            Assert.True(engine.DeckA.Volume > 0f);
            lock (states) Assert.False(states[^1]);
        }
        finally { _relay.StateChanged -= h; }
    }

    [Fact]
    public void Una_url_que_no_abre_sin_reconexion_se_detiene_y_explica()
    {
        _relay.AutoReconnect = false;
        int before = MixerInputCount();
        _relay.Start();

        Assert.True(WaitFor(() => !_relay.IsRelaying), "la retransmisión debía detenerse sola");
        Assert.StartsWith("No se pudo conectar", _relay.StatusText);
        Assert.Equal(before, MixerInputCount());
    }

    [Fact]
    public void La_programacion_arranca_y_detiene_la_retransmision()
    {
        _relay.AutoReconnect = true;
        var t = DateTime.Now.TimeOfDay;
        var s = _relay.Schedule;

        // Franja de hoy fuera de los días marcados: no arranca.
        s.Enabled = true;
        // Yesterday is excluded too, because a slot that crosses midnight and began yesterday
        // counts as in progress today.
        SetDays(Enumerable.Range(0, 7).Where(i => i != Idx(DateTime.Now) && i != Idx(DateTime.Now.AddDays(-1))).ToArray());
        s.Start = t - TimeSpan.FromMinutes(30); s.End = t + TimeSpan.FromMinutes(30);
        // Near midnight the ±30 min slot wraps round and crosses midnight. For example, at 00:10
        // it runs from 23:40 to 00:40.
        if (s.Start < TimeSpan.Zero) s.Start += TimeSpan.FromDays(1);
        if (s.End >= TimeSpan.FromDays(1)) s.End -= TimeSpan.FromDays(1);
        _relay.Save();
        // Gives the check started by Save a chance to start the relay wrongly before asserting
        // that it did not.
        Thread.Sleep(500);
        Assert.False(_relay.IsRelaying);

        // Todos los días, ahora dentro de la franja: arranca sola.
        SetDays(0, 1, 2, 3, 4, 5, 6);
        _relay.Save();
        Assert.True(WaitFor(() => _relay.IsRelaying), "la programación debía arrancarla");

        // La franja pasa a más tarde: se detiene por fin de programación.
        s.Start = TimeSpan.FromTicks((t + TimeSpan.FromHours(1)).Ticks % TimeSpan.TicksPerDay);
        s.End   = TimeSpan.FromTicks((t + TimeSpan.FromHours(2)).Ticks % TimeSpan.TicksPerDay);
        _relay.Save();
        Assert.True(WaitFor(() => !_relay.IsRelaying), "la programación debía detenerla");
        Assert.Contains("fin de la programación", _relay.StatusText);
    }

    [Fact]
    public void NextScheduleText_dice_la_proxima_franja()
    {
        var s = _relay.Schedule;
        var now = DateTime.Now;

        s.Enabled = false;
        Assert.Equal("Programación desactivada", _relay.NextScheduleText());

        // With no arguments every day is cleared.
        s.Enabled = true; SetDays();
        Assert.Equal("Programación sin días seleccionados", _relay.NextScheduleText());

        s.Start = new TimeSpan(10, 0, 0); s.End = new TimeSpan(11, 0, 0);
        SetDays(Idx(now.AddDays(1)));
        Assert.Equal("Próxima: mañana 10:00 – 11:00", _relay.NextScheduleText());

        SetDays(Idx(now.AddDays(2)));
        Assert.Equal($"Próxima: {DayNames[Idx(now.AddDays(2))]} 10:00 – 11:00", _relay.NextScheduleText());

        // Franja que cruza la medianoche y empezó ayer: sigue en horario hoy hasta End.
        var t = now.TimeOfDay;
        s.Start = new TimeSpan(23, 59, 59);
        // Halfway between now and midnight, so always later than now today. For example, at 10:00
        // End is 17:00.
        s.End = t + (TimeSpan.FromDays(1) - t) / 2;
        SetDays(Idx(now.AddDays(-1)));
        // The colon is escaped because TimeSpan custom formats require it.
        Assert.Equal($@"En horario ahora · hasta las {s.End:hh\:mm}", _relay.NextScheduleText());
    }
}
