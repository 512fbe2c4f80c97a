using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Mide el pico máximo de audio que pasa a través de él, con decaimiento exponencial
/// (cola). Se coloca delante del mixer/master para alimentar el medidor VU real.
/// </summary>
public sealed class PeakMeterProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private float _peak;           // pico actual con decay
    /// <summary>
    /// The decay is applied once per Read, so the fall speed depends on buffer size. A peak of 1.0
    /// followed by silence reads 0.92^8 ≈ 0.51 after eight calls.
    /// </summary>
    private const float Decay = 0.92f;  // velocidad de caída (~8 lecturas half-life)

    public PeakMeterProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float Peak => _peak;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);

        // Medir el pico real en este bloque
        float rms = 0f;
        // Despite its name, rms holds the largest absolute sample. With zero samples read it stays
        // 0 and the meter only decays.
        for (int i = 0; i < read; i++)
            rms = Math.Max(rms, Math.Abs(buffer[offset + i]));

        // Aplicar decay: el pico actual baja, pero nunca por debajo del pico del bloque
        _peak = Math.Max(rms, _peak * Decay);
        return read;
    }
}
