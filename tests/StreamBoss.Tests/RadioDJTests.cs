using NAudio.Wave;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Tests;

/// <summary>
/// Lo que la pantalla RadioDJ (WPF) maneja del motor y los servicios, por el mismo camino que sus
/// controles: pads (one-shots y Sample0-3), perillas de EQ/volumen maestro, efecto ON, BPM del deck,
/// historial y listas. La tarjeta sustituta de stubs/winmm tira de la mezcla.
/// </summary>
public class RadioDJTests
{
    /// <summary>
    /// The engine is one instance per process, so anything a test leaves playing, loaded or changed
    /// carries over into the next test.
    /// </summary>
    private static RadioEngineService Engine => RadioEngineService.Instance;

    /// <summary>
    /// Brings the shared engine back to a neutral state: Auto DJ off, both decks stopped,
    /// crossfader centred, master at full and master EQ flat.
    /// </summary>
    private static void Reset()
    {
        Engine.AutoDJ.Disable();
        Engine.DeckA.Stop(); Engine.DeckB.Stop();
        Engine.CrossfaderPosition = 0.5f;
        Engine.MasterVolume = 1f;
        Engine.SetMasterEq(0, 0, 0);
    }

    // Pico maestro medido durante un rato. El medidor cae despacio (0.92 por bloque), así que los
    // cambios se esperan con Until. Los tonos van a 0.1 para quedar bajo el umbral del compresor
    // maestro, que si no compensa el corte.
    private static async Task<float> MasterPeakOver(int ms = 400)
    {
        // Skips the first 150 ms so the slowly decaying meter can settle after whatever changed
        // just before the call.
        await Task.Delay(150);
        float peak = 0;
        // Samples the meter every 20 ms and keeps the maximum. The default 400 ms gives 20
        // readings.
        for (int t = 0; t < ms; t += 20) { peak = Math.Max(peak, Engine.MasterPeak); await Task.Delay(20); }
        return peak;
    }

    [Fact]
    public async Task PadsSoundThroughTheMasterAndSampleSlotsReportTheirEnd()
    {
        Reset();
        // Wait for silence first, so the tail of an earlier test cannot satisfy the check for a
        // peak above 0.2.
        await TestFiles.Until(() => Engine.MasterPeak < 0.01f);

        // Pad de batería: buffer estéreo intercalado a 44.1 kHz, como el que sintetiza MakeDrum.
        var shot = new float[44100 / 2 * 2];
        // The integer division i / 2 gives both channels of a frame the same value. The 440 Hz
        // tone at 0.5 is well above the 0.2 threshold.
        for (int i = 0; i < shot.Length; i++) shot[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (i / 2) / 44100.0);
        Engine.PlayOneShotStereo(shot);
        await TestFiles.Until(() => Engine.MasterPeak > 0.2f);
        await TestFiles.Until(() => Engine.MasterPeak < 0.01f);    // el one-shot sale de la mezcla al acabar

        // Pad de sample: el archivo va a Sample0 y su fin avisa (el pad vuelve a su estado normal).
        var ended = new ManualResetEventSlim();
        // Kept in a variable so that the same delegate can be removed in the finally block.
        Action onStop = ended.Set;
        Engine.Sample0.PlaybackStopped += onStop;
        try
        {
            // A 0.4 s, 330 Hz tone at the default amplitude of 0.5. The 3 s wait below covers it
            // with a wide margin.
            Engine.Sample0.Load(TestFiles.Sine(TestFiles.NewDir(), "sample.wav", 0.4, 330));
            Engine.Sample0.Play();
            await TestFiles.Until(() => Engine.MasterPeak > 0.2f);
            Assert.True(ended.Wait(3000));
            Assert.False(Engine.Sample0.IsPlaying);
        }
        finally { Engine.Sample0.PlaybackStopped -= onStop; Engine.Sample0.Stop(); }
    }

    [Fact]
    public async Task KnobsSetTheMasterEqAndVolume()
    {
        Reset();
        await TestFiles.Until(() => Engine.MasterPeak < 0.01f);      // que no quede cola de otra prueba en el medidor
        // The 20 s tone outlasts every wait in the test. At 100 Hz it sits in the band the LOW
        // knob controls.
        Engine.LoadDeck("A", TestFiles.Sine(TestFiles.NewDir(), "grave.wav", 20, 100, amp: 0.1f));
        Engine.DeckA.Play();
        Engine.ApplyDeckVolumes();                              // como TogglePlay
        try
        {
            float flat = await MasterPeakOver();
            Assert.True(flat > 0.1f, $"plano {flat}");

            Engine.SetMasterEq(0, 0, -12);                     // perilla LOW a -12 dB
            // -12 dB is about a quarter of the amplitude, so a drop below 40 % of the flat peak
            // leaves room for meter decay.
            await TestFiles.Until(() => Engine.MasterPeak < flat * 0.4f);

            Engine.SetMasterEq(0, 0, 0);
            await TestFiles.Until(() => Engine.MasterPeak > flat * 0.8f);

            Engine.MasterVolume = 0f;                          // perilla MASTER a 0 %
            await TestFiles.Until(() => Engine.MasterPeak < 0.01f);
        }
        finally { Reset(); }
    }

    [Fact]
    public async Task AnEffectSwitchedOnChangesTheMasterAndOffRestoresIt()
    {
        Reset();
        await TestFiles.Until(() => Engine.MasterPeak < 0.01f);      // que no quede cola de otra prueba en el medidor
        // The 8000 Hz tone lies far above the filter's range, so switching FILTER on should drop
        // the peak below 30 % of the dry level.
        Engine.LoadDeck("A", TestFiles.Sine(TestFiles.NewDir(), "agudo.wav", 20, 8000, amp: 0.1f));
        Engine.DeckA.Play();
        Engine.ApplyDeckVolumes();
        try
        {
            float dry = await MasterPeakOver();
            Assert.True(dry > 0.1f, $"seco {dry}");

            Engine.SetEffectEnabled("FILTER", true);           // FILTER: pasa-bajos de 600-3400 Hz
            await TestFiles.Until(() => Engine.MasterPeak < dry * 0.3f);

            Engine.SetEffectEnabled("FILTER", false);
            await TestFiles.Until(() => Engine.MasterPeak > dry * 0.8f);
        }
        finally { Engine.SetEffectEnabled("FILTER", false); Reset(); }
    }

    [Fact]
    public async Task AnUntaggedTrackGetsItsBpmEstimatedAfterLoading()
    {
        Reset();
        // 10 s de golpes secos a 120 BPM, sin etiqueta de BPM.
        var path = Path.Combine(TestFiles.NewDir(), "clicks.wav");
        // Mono float at 44.1 kHz.
        using (var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 1)))
        {
            var buf = new float[44100 * 10];
            // A beat every 22050 samples is 0.5 s, which is 120 BPM. Ten seconds hold 20 beats.
            for (int beat = 0; beat * 22050 < buf.Length; beat++)
                for (int i = 0; i < 2000 && beat * 22050 + i < buf.Length; i++)
                    buf[beat * 22050 + i] = 0.8f * (float)Math.Exp(-i / 400.0) * (i % 20 < 10 ? 1 : -1);
            w.WriteSamples(buf, 0, buf.Length);
        }

        var loaded = new List<string>();
        var estimated = new TaskCompletionSource<string>();
        Action<string, string, string, string> onLoaded = (deck, _, bpm, _) => loaded.Add(deck + ":" + bpm);
        // TrySetResult does not throw if the event fires more than once. Only the first estimate
        // is kept.
        Action<string, string> onBpm = (deck, bpm) => estimated.TrySetResult(deck + ":" + bpm);
        Engine.DeckTrackLoaded += onLoaded;
        Engine.BpmEstimated += onBpm;
        try
        {
            Engine.LoadDeck("B", path);
            // This is checked right after LoadDeck returns, so the load event must already have
            // fired with the "—" placeholder. The estimate arrives later through BpmEstimated.
            Assert.Equal(new[] { "B:—" }, loaded);             // al cargar aún no se sabe
            Assert.True(await Task.WhenAny(estimated.Task, Task.Delay(10000)) == estimated.Task);
            Assert.Equal("B:120.0", await estimated.Task);
            Assert.Equal("120.0", Engine.MetaB.Bpm);           // SYNC lee este valor
        }
        finally { Engine.DeckTrackLoaded -= onLoaded; Engine.BpmEstimated -= onBpm; }
    }

    [Fact]
    public void HistoryAnnouncesEachTrackNewestFirstAndKeepsTheLast200()
    {
        // The history is shared with other tests. Adding 205 entries reaches the cap whatever was
        // there before, so the kept 200 are always Tema 6 to Tema 205.
        var history = PlaybackHistoryService.Instance;
        var announced = new List<string>();
        Action<PlaybackHistoryService.HistoryEntry> onAdded = e => announced.Add(e.Title);
        history.EntryAdded += onAdded;
        try
        {
            for (int i = 1; i <= 205; i++) history.Add("Tema " + i, "Deck A", "3:10", "/musica/" + i + ".mp3");
        }
        finally { history.EntryAdded -= onAdded; }

        // The event fires for every Add, including the entries later trimmed off the end.
        Assert.Equal(205, announced.Count);
        var entries = history.Entries;
        Assert.Equal(200, entries.Count);
        Assert.Equal(("Tema 205", "Deck A", "3:10", "/musica/205.mp3"),
            (entries[0].Title, entries[0].Source, entries[0].Duration, entries[0].FilePath));
        Assert.Equal("Tema 6", entries[^1].Title);
    }

    [Fact]
    public void ANewListIsAnnouncedFoundAndSaved()
    {
        int changes = 0;
        Action onChanged = () => changes++;
        // PlaylistsChanged is static on the type, while the lists themselves come from the
        // singleton Instance.
        PlaylistService.PlaylistsChanged += onChanged;
        var svc = PlaylistService.Instance;
        // The random suffix keeps the name unique, so finding it in the saved file proves that
        // this test wrote it.
        var name = "Lista " + Guid.NewGuid().ToString("N")[..6];
        try
        {
            var pl = svc.Create(name);
            svc.AddItem(pl.Id, new PlaylistItem { Title = "Uno", FilePath = "/musica/uno.mp3" });

            // One change comes from Create and one from AddItem.
            Assert.Equal(2, changes);                          // el panel de Listas se redibuja
            Assert.Contains(svc.GetAll(), p => p.Id == pl.Id);
            Assert.Equal("Uno", Assert.Single(svc.GetById(pl.Id)!.Items).Title);

            // ApplicationData here resolves to the temporary folder that TestSetup sets before any
            // service exists.
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "StreamBoss", "playlists.json");
            Assert.Contains(name, File.ReadAllText(saved));
            svc.Delete(pl.Id);
        }
        finally { PlaylistService.PlaylistsChanged -= onChanged; }
    }
}
