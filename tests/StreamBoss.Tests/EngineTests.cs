/*
 * Drives the shared RadioEngineService singleton through decks, crossfader, Icecast streaming,
 * local MP3 recording, AutoDJ, clips, cart wall and jingles. All tests use the same Instance, so
 * most call Reset at the start and in finally, and each detaches the handlers it attached, so no
 * test sees another's state or events. Audio is checked through peak meters and events that are
 * polled with TestFiles.Until. The meters fall off slowly, so every check waits for a condition
 * rather than reading it once. Mp3.FrameCount measures how much encoded audio reached the server
 * or a file.
 */
using System.Text;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Tests;

/// <summary>
/// El motor de radio tal como lo usa la app (RadioEngineService.Instance), con la tarjeta de
/// sonido sustituta de stubs/winmm tirando de la mezcla.
/// </summary>
public class EngineTests
{
    private static RadioEngineService Engine => RadioEngineService.Instance;

    /// <summary>
    /// Puts the engine in a neutral state: AutoDJ off with an empty queue, both decks stopped, and
    /// the crossfader centred at 0.5.
    /// </summary>
    private static void Reset()
    {
        Engine.AutoDJ.Disable();
        Engine.AutoDJ.ClearQueue();
        Engine.DeckA.Stop(); Engine.DeckB.Stop();
        Engine.CrossfaderPosition = 0.5f;
    }

    [Fact]
    public async Task DecksPlayThroughTheCrossfaderIntoTheMaster()
    {
        Reset();
        var dir = TestFiles.NewDir();
        var a = TestFiles.Sine(dir, "Tema A.wav", 10, 440);
        var b = TestFiles.Sine(dir, "Tema B.wav", 10, 660);
        long masterBytes = 0;
        // MasterPcmAvailable can be raised off the test thread, so the byte count is added with
        // Interlocked and read with Interlocked.Read at the end.
        Action<byte[], int> onMaster = (_, n) => Interlocked.Add(ref masterBytes, n);
        Engine.MasterPcmAvailable += onMaster;
        string? loaded = null;
        Action<string, string, string, string> onLoaded = (deck, title, _, _) => loaded = deck + ":" + title;
        Engine.DeckTrackLoaded += onLoaded;
        try
        {
            // Deck A is loaded through AppState and deck B directly. loaded keeps only the last
            // DeckTrackLoaded event, which is B's, so the check expects "B:Tema B" while A is
            // checked by its FilePath. Titles are file names without the extension: "Tema A.wav"
            // gives "Tema A".
            AppState.RequestDeckLoad("A", a);
            Engine.LoadDeck("B", b);
            Assert.Equal(("B:Tema B", a), (loaded, Engine.DeckA.FilePath));
            Assert.Equal("Tema A", Engine.MetaA.Title);

            Engine.DeckA.Play();
            await TestFiles.Until(() => Engine.PeakA > 0.3f && Engine.MasterPeak > 0.1f);
            Assert.True(Engine.PeakB < 0.01f);                 // B no suena (solo la cola del medidor)

            Engine.DeckB.Play();
            // With both decks playing, each end of the crossfader must silence the other deck.
            // Until absorbs the meter's decay tail.
            Engine.CrossfaderPosition = 0f;              // todo A
            await TestFiles.Until(() => Engine.PeakB < 0.01f && Engine.PeakA > 0.3f);
            Engine.CrossfaderPosition = 1f;              // todo B
            await TestFiles.Until(() => Engine.PeakA < 0.01f && Engine.PeakB > 0.3f);
            Assert.True(Interlocked.Read(ref masterBytes) > 0);
        }
        finally
        {
            Engine.MasterPcmAvailable -= onMaster;
            Engine.DeckTrackLoaded -= onLoaded;
            Reset();
        }
    }

    [Fact]
    public async Task GoesOnAirToIcecastAndUpdatesTheTitle()
    {
        Reset();
        using var server = new FakeIcecast("clave");
        var settings = new AppSettings
        {
            ActiveServerHost = "127.0.0.1", ActiveServerPort = server.Port,
            ActiveServerMountpoint = "/radio", ActiveServerPassword = "clave"
        };
        // The same server values are written into the app-wide settings as well as into the
        // AppSettings passed to StartStreamingAsync.
        var cur = AppSettingsService.Instance.Current;
        (cur.ActiveServerHost, cur.ActiveServerPort, cur.ActiveServerMountpoint, cur.ActiveServerPassword) =
            ("127.0.0.1", server.Port, "/radio", "clave");
        var track = TestFiles.Sine(TestFiles.NewDir(), "Al aire.wav", 10);
        Engine.LoadDeck("A", track);
        Engine.DeckA.Play();
        try
        {
            Assert.True(await Engine.StartStreamingAsync(settings));
            Assert.True(Engine.IsStreaming);
            // The first recorded request must carry Basic credentials for user "source" with the
            // configured password, which is the same string FakeIcecast checks.
            Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:clave")), server.SourceRequests[0]);
            // Waits for more than five whole MP3 frames in the body, which shows that encoded
            // audio is flowing and not just the headers.
            await TestFiles.Until(() => Mp3.FrameCount(server.Body) > 5);

            Engine.LoadDeck("A", track);                 // pista nueva al aire → metadatos
            Assert.True(await server.MetadataArrived.WaitAsync(3000));
            // The song parameter is "Deck A - Al aire", with each space URL-encoded as %20.
            Assert.Contains("song=Deck%20A%20-%20Al%20aire", server.MetadataRequests[0]);

            Engine.StopStreaming();
            Assert.False(Engine.IsStreaming);
            await TestFiles.Until(() => server.SourceClosed);
        }
        finally { Engine.StopStreaming(); Reset(); }
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithTheReason()
    {
        using var server = new FakeIcecast("clave");
        // No mountpoint is set and the password differs from the server's "clave", so the server
        // answers 401. That status code must appear in LastStreamError, and the engine must stay
        // off air.
        var settings = new AppSettings { ActiveServerHost = "127.0.0.1", ActiveServerPort = server.Port, ActiveServerPassword = "otra" };

        Assert.False(await Engine.StartStreamingAsync(settings));

        Assert.False(Engine.IsStreaming);
        Assert.Contains("401", Engine.LastStreamError);
    }

    [Fact]
    public async Task LocalRecordingWritesTheMixAsMp3()
    {
        Reset();
        var dir = TestFiles.NewDir();
        Engine.LoadDeck("A", TestFiles.Sine(dir, "a.wav", 10));
        Engine.DeckA.Play();
        // The recording goes into a subfolder that the test does not create beforehand.
        var file = Path.Combine(dir, "grabaciones", "toma.mp3");
        var rec = LocalRecordingService.Instance;
        try
        {
            Assert.True(rec.Start(file, 128));
            Assert.True(rec.IsRecording);
            Assert.False(rec.Start(file, 128));          // una grabación a la vez
            await Task.Delay(1500);
            // Stop runs here and again in finally, so a second Stop with nothing recording must be
            // harmless.
            rec.Stop();
        }
        finally { rec.Stop(); Reset(); }

        Assert.False(rec.IsRecording);
        var bytes = File.ReadAllBytes(file);
        int frames = Mp3.FrameCount(bytes);
        // Each Layer III frame holds 1152 samples, which at 44100 Hz is about 26.1 ms. The 1.5 s
        // delay therefore gives about 57 frames. The range 0.8 to 2.0 s, about 31 to 76 frames,
        // allows for start and stop latency.
        Assert.InRange(frames * 1152 / 44100.0, 0.8, 2.0);   // ~1.5 s de mezcla, 44.1 kHz, 128 kbps
    }

    [Fact]
    public async Task AutoDjPlaysTheQueueAcrossBothDecks()
    {
        Reset();
        Assert.False(Engine.AutoDJ.Resume());            // sin cola no hay nada que reanudar
        var dir = TestFiles.NewDir();
        PlaylistItem Item(string name) => new() { FilePath = TestFiles.Sine(dir, name + ".wav", 0.4) };
        var order = new List<string>();
        var ended = new ManualResetEventSlim();
        Action<string> onPlay = d => { lock (order) order.Add(d + ":" + Path.GetFileName((d == "A" ? Engine.DeckA : Engine.DeckB).FilePath)); };
        var titles = new List<string>();
        Action<string, string, string, string> onLoaded = (_, title, _, _) => { lock (titles) titles.Add(title); };
        Engine.AutoDJ.PlayDeckRequested += onPlay;
        Engine.AutoDJ.AutoDJEnded += ended.Set;
        Engine.DeckTrackLoaded += onLoaded;               // sin pantalla, el AutoDJ carga con LoadDeck
        try
        {
            Engine.AutoDJ.Enable(new[] { Item("1"), Item("2") }, "A", 0);
            Engine.AutoDJ.Append(new[] { new PlaylistItem { FilePath = Path.Combine(dir, "borrada.wav") }, Item("3") });   // una que no carga se salta
            Engine.AutoDJ.PrependNext(new[] { Item("primera") });
            // Trace: Enable starts "1" at once, leaving the queue as [2]. Append makes it [2,
            // borrada, 3], and PrependNext puts "primera" in front, so the count is 4.
            Assert.Equal(4, Engine.AutoDJ.QueueCount);
            Assert.True(ended.Wait(8000));
            Assert.False(Engine.AutoDJ.IsEnabled);
            // The decks alternate A, B, A, B. The missing "borrada.wav" is skipped without taking
            // a deck turn, so "3" lands on B right after "2" on A.
            Assert.Equal(new[] { "A:1.wav", "B:primera.wav", "A:2.wav", "B:3.wav" }, order);
            Assert.Equal(new[] { "1", "primera", "2", "3" }, titles);
        }
        finally
        {
            Engine.AutoDJ.PlayDeckRequested -= onPlay;
            Engine.AutoDJ.AutoDJEnded -= ended.Set;
            Engine.DeckTrackLoaded -= onLoaded;
            Reset();
        }
    }

    [Fact]
    public async Task AutoDjFadesToTheOtherDeckAtFullLevelAndLetsTheLastTrackEnd()
    {
        Reset();
        var dir = TestFiles.NewDir();
        var tracks = new[] { TestFiles.Sine(dir, "a.wav", 2), TestFiles.Sine(dir, "b.wav", 2.5) }
            .Select(p => new PlaylistItem { FilePath = p }).ToList();
        var ended = new ManualResetEventSlim();
        Engine.AutoDJ.AutoDJEnded += ended.Set;
        try
        {
            Engine.CrossfaderPosition = 0f;                  // el DJ dejó el crossfader del lado de A
            // The tracks last 2 s and 2.5 s. The crossfader starts fully on A, and the test waits
            // first for both decks to play at once during the fade.
            Engine.AutoDJ.Enable(tracks, "A", 1);
            await TestFiles.Until(() => Engine.DeckA.IsPlaying && Engine.DeckB.IsPlaying);   // fundido
            await TestFiles.Until(() => !Engine.DeckA.IsPlaying && Engine.DeckB.Volume == 1f);
            await TestFiles.Until(() => Engine.PeakB > 0.45f && Engine.MasterPeak > 0.3f);
            // Once A has stopped, B must be at volume 1 and the crossfader moved fully to B.
            Assert.Equal(1f, Engine.CrossfaderPosition);

            Assert.True(ended.Wait(4000));                    // la última suena hasta su final, sin fundido
            // The last track must reach its full duration, compared to one decimal place, and no
            // fade may start afterwards.
            Assert.Equal(Engine.DeckB.Duration.TotalSeconds, Engine.DeckB.Position.TotalSeconds, 1);
            await Task.Delay(300);                            // un tick más del AutoDJ: nada que fundir
            Assert.Equal(1f, Engine.CrossfaderPosition);
        }
        finally
        {
            Engine.AutoDJ.AutoDJEnded -= ended.Set;
            Reset();
        }
    }

    [Fact]
    public async Task ClipsPlayAndReportTheirEnd()
    {
        var dir = TestFiles.NewDir();
        var clip = TestFiles.Sine(dir, "clip.wav", 0.3);
        var ended = new ManualResetEventSlim();

        // PlayClipFile returns the clip's length and a non-null handle, and it calls the callback
        // when the clip ends.
        var (duration, handle) = Engine.PlayClipFile(clip, ended.Set);
        Assert.NotNull(handle);
        Assert.Equal(0.3, duration.TotalSeconds, 2);
        Assert.True(ended.Wait(3000));

        // A missing file gives a zero duration and a null handle. This call passes no callback.
        Assert.Equal((TimeSpan.Zero, null), Engine.PlayClipFile(Path.Combine(dir, "no-existe.wav")));

        var cart = CartWallService.Instance;
        var playing = new List<bool>();
        Action<int, bool> onSlot = (i, p) => { if (i == 3) lock (playing) playing.Add(p); };
        cart.SlotPlayingChanged += onSlot;
        try
        {
            cart.AssignSlot(3, clip, "Aplauso");
            // Trigger returns the assigned clip's duration. Slot 3 must then report true followed
            // by false through SlotPlayingChanged, while an empty slot returns TimeSpan.Zero.
            Assert.Equal(0.3, cart.Trigger(3).TotalSeconds, 2);
            Assert.True(cart.IsSlotPlaying(3));
            await TestFiles.Until(() => !cart.IsSlotPlaying(3));
            Assert.Equal(new[] { true, false }, playing);
            Assert.Equal(TimeSpan.Zero, cart.Trigger(4));    // ranura vacía
        }
        finally { cart.SlotPlayingChanged -= onSlot; cart.ClearSlot(3); }
    }

    [Fact]
    public async Task JingleDucksTheDecksAndRestoresThem()
    {
        Reset();
        var dir = TestFiles.NewDir();
        Engine.LoadDeck("A", TestFiles.Sine(dir, "musica.wav", 10));
        Engine.DeckA.Play();
        // Volumes are applied before taking the baseline, so before is the level that ducking has
        // to return to.
        Engine.ApplyDeckVolumes();
        float before = Engine.DeckA.Volume;
        var states = new List<bool>();
        Action<bool> onJingle = s => { lock (states) states.Add(s); };
        Engine.JingleStateChanged += onJingle;
        try
        {
            Engine.PlayJingle(TestFiles.Sine(dir, "jingle.wav", 0.6), JingleMode.Duck, 0.2f);
            Assert.True(Engine.IsJinglePlaying);
            // Duck mode at 0.2 must push deck A below 30% of its baseline while the jingle plays.
            // After it ends, the volume must come back within 0.02.
            await TestFiles.Until(() => Engine.DeckA.Volume < before * 0.3f);
            await TestFiles.Until(() => !Engine.IsJinglePlaying);
            await TestFiles.Until(() => Math.Abs(Engine.DeckA.Volume - before) < 0.02f);
            Assert.Equal(new[] { true, false }, states);

            Engine.PlayJingle(TestFiles.Sine(dir, "solo.wav", 0.4), JingleMode.Solo);   // solo: pausa los decks
            // Solo mode pauses the decks at once, which is checked without waiting. Deck A then
            // resumes by itself once the jingle ends.
            Assert.True(Engine.DeckA.IsPaused);
            await TestFiles.Until(() => Engine.DeckA.IsPlaying);
        }
        finally { Engine.JingleStateChanged -= onJingle; Engine.StopJingle(); Reset(); }
    }
}

/// <summary>Cuenta las tramas MP3 (MPEG-1 Layer III, 44.1 kHz) siguiendo sus cabeceras.</summary>
internal static class Mp3
{
    /// <summary>
    /// These are bitrates in kbps, indexed by the 4-bit bitrate field of the frame header. Index 0
    /// is the free format and is never used for sizing.
    /// </summary>
    private static readonly int[] Kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };

    public static int FrameCount(byte[] data)
    {
        int frames = 0;
        for (int i = 0; i + 4 <= data.Length;)
        {
            // A header is accepted only if it has byte 0xFF and a second byte of 0xFA or 0xFB.
            // That means frame sync plus MPEG-1 Layer III, with the CRC bit ignored. The
            // sample-rate field must also be 0, which is 44.1 kHz.
            if (data[i] == 0xFF && (data[i + 1] & 0xFE) == 0xFA && (data[i + 2] >> 2 & 3) == 0)
            {
                int br = data[i + 2] >> 4;
                if (br is > 0 and < 15)
                {
                    frames++;
                    // The frame length is 144 × bitrate ÷ 44100 plus the padding bit. At 128 kbps
                    // this is 18432000 / 44100, which truncates to 417, or 418 with padding. The
                    // loop jumps straight to the next header.
                    i += 144 * Kbps[br] * 1000 / 44100 + (data[i + 2] >> 1 & 1);
                    continue;
                }
            }
            // Any byte that doesn't start a valid frame is skipped one at a time, so junk data
            // such as an ID3 tag is passed over.
            i++;
        }
        return frames;
    }
}
