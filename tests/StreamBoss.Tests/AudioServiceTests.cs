/*
 * Drives an AudioService deck the way a mixer would, pulling samples from deck.Output and checking
 * silence or tone, Position, and the PlaybackStopped event through load, play, pause, resume, seek
 * past the end and stop. PitchTests plays a 4 s sine at PitchRate 1.25 and uses the zero-crossing
 * frequency to check that key-lock keeps the pitch while tape mode raises it, and that the track
 * is consumed faster than output is produced.
 */
using StreamBoss.Services;

namespace StreamBoss.Tests;

public class AudioServiceTests
{
    [Fact]
    public void DeckPlaysPausesSeeksAndReportsTheEnd()
    {
        var dir = TestFiles.NewDir();
        var wav = TestFiles.Sine(dir, "a.wav", 1.0);
        using var deck = new AudioService();
        var stopped = new ManualResetEventSlim();
        deck.PlaybackStopped += stopped.Set;

        deck.Load(wav);
        Assert.Equal(1.0, deck.Duration.TotalSeconds, 2);
        Assert.All(TestFiles.Pull(deck.Output, 0.1), s => Assert.Equal(0f, s)); // cargado pero detenido: silencio

        deck.Play();
        Assert.True(deck.IsPlaying);
        Assert.Contains(TestFiles.Pull(deck.Output, 0.2), s => Math.Abs(s) > 0.3f);
        // At rate 1, pulling 0.2 s of output advances Position by about 0.2 s, checked to one
        // decimal.
        Assert.Equal(0.2, deck.Position.TotalSeconds, 1);

        deck.Pause();
        Assert.True(deck.IsPaused);
        var pos = deck.Position;
        Assert.All(TestFiles.Pull(deck.Output, 0.1), s => Assert.Equal(0f, s));
        Assert.Equal(pos, deck.Position);

        deck.Resume();
        deck.Seek(TimeSpan.FromSeconds(0.9));
        // The seek to 0.9 s in a 1.0 s file followed by a 0.3 s pull crosses the end.
        TestFiles.Pull(deck.Output, 0.3); // pasa del final: sigue entregando (silencio) y avisa
        Assert.True(stopped.Wait(2000));
        Assert.False(deck.IsPlaying);
        // A full 4410-frame stereo read still returns every requested sample after the end.
        Assert.Equal(4410 * 2, deck.Output.Read(new float[4410 * 2], 0, 4410 * 2)); // sigue en el mezclador

        stopped.Reset();
        deck.Play(); // tras el final vuelve a empezar
        Assert.Contains(TestFiles.Pull(deck.Output, 0.1), s => Math.Abs(s) > 0.3f);
        deck.Stop();
        Assert.True(stopped.IsSet);
        Assert.Equal(TimeSpan.Zero, deck.Position);
    }
}

public class PitchTests
{
    [Theory]
    [InlineData(false, 550)]   // tipo cinta: más rápido y más agudo
    [InlineData(true, 440)]    // key-lock: más rápido, mismo tono
    public void RateSpeedsUpWithOrWithoutKeyLock(bool keyLock, double expectedHz)
    {
        var wav = TestFiles.Sine(TestFiles.NewDir(), "a.wav", 4.0);
        using var deck = new AudioService { PitchRate = 1.25f, KeyLockEnabled = keyLock };
        deck.Load(wav);
        deck.Play();

        var samples = TestFiles.Pull(deck.Output, 2.0);

        // Skipping the first 8820 samples (0.1 s of stereo at 44100 Hz) leaves out the start of
        // playback. Tape mode expects 440 × 1.25 = 550 Hz.
        Assert.Equal(expectedHz, TestFiles.ZeroCrossHz(samples[8820..], 2, 44100), 0);
        // 2 s of output at rate 1.25 consumes 2 × 1.25 = 2.5 s of the track.
        Assert.InRange(deck.Position.TotalSeconds, 2.4, 2.7);   // 2 s de salida consumen ~2.5 s de pista
    }
}
