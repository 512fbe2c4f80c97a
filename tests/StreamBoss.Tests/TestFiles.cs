using NAudio.Wave;

namespace StreamBoss.Tests;

/// <summary>Archivos de prueba en una carpeta temporal propia de cada prueba.</summary>
internal static class TestFiles
{
    public static string NewDir()
    {
        // A new folder on every call. It is not deleted afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "sbtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>WAV float de un seno (44.1 kHz estéreo salvo que se pida otra cosa).</summary>
    public static string Sine(string dir, string name, double seconds, double hz = 440, int rate = 44100, int channels = 2, float amp = 0.5f)
    {
        var path = Path.Combine(dir, name);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        // Truncated. For example, 0.4 s at 44100 Hz gives 17640 frames.
        int frames = (int)(seconds * rate);
        var buf = new float[frames * channels];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                buf[i * channels + c] = amp * (float)Math.Sin(2 * Math.PI * hz * i / rate);
        w.WriteSamples(buf, 0, buf.Length);
        return path;
    }

    /// <summary>Lee del proveedor hasta juntar los segundos pedidos.</summary>
    public static float[] Pull(ISampleProvider p, double seconds)
    {
        var buf = new float[(int)(seconds * p.WaveFormat.SampleRate) * p.WaveFormat.Channels];
        for (int off = 0; off < buf.Length;)
        {
            // At most 4410 floats per Read. If the provider runs dry, the rest of the buffer stays
            // zero.
            int n = p.Read(buf, off, Math.Min(4410, buf.Length - off));
            if (n == 0) break;
            off += n;
        }
        return buf;
    }

    /// <summary>Frecuencia dominante aproximada por cruces por cero del canal izquierdo.</summary>
    public static double ZeroCrossHz(float[] interleaved, int channels, int rate)
    {
        int crossings = 0;
        for (int i = channels; i < interleaved.Length; i += channels)
            if ((interleaved[i - channels] < 0) != (interleaved[i] < 0)) crossings++;
        // Two crossings per cycle. For example, 880 crossings in 1 s give 440 Hz.
        return crossings / 2.0 / (interleaved.Length / (double)channels / rate);
    }

    /// <summary>Espera (sondeando cada 20 ms) a que se cumpla la condición; falla si no llega a tiempo.</summary>
    public static async Task Until(Func<bool> cond, int ms = 5000)
    {
        // The condition is evaluated once more in the assert, so a state reached at the deadline
        // still passes.
        for (int t = 0; t < ms && !cond(); t += 20) await Task.Delay(20);
        Assert.True(cond());
    }
}
