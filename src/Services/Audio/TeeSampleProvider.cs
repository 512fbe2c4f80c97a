using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Wrapper transparente que entrega al mezclador las mismas muestras del source
/// e invoca un callback con el buffer leído (p.ej. para alimentar un grabador).
///
/// El callback se invoca dentro del hilo de audio — debe ser rápido y no-blocking.
/// Recibe el mismo buffer que va al mezclador, así que no debe modificarlo.
/// </summary>
public sealed class TeeSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// This is volatile so a tap set from another thread is seen by the audio thread on its next
    /// Read.
    /// </summary>
    private volatile Action<float[], int, int>? _tap;

    public TeeSampleProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public void SetTap(Action<float[], int, int>? tap) => _tap = tap;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // The local copy means a SetTap(null) racing with this Read cannot null the reference
        // between the check and the call.
        var cb = _tap;
        // The tap gets read, not count, so it only sees real samples and gets zero at end of
        // stream.
        cb?.Invoke(buffer, offset, read);
        return read;
    }
}
