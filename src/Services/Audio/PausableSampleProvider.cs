using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Wrapper transparente que permite PAUSAR la emisión de audio sin
/// desconectar el source del mixer. Mientras <see cref="IsPaused"/> está
/// activo, cada <see cref="Read"/> rellena el buffer con silencio.
///
/// Así un canal se puede silenciar sin tocar el grafo del mixer, y un source
/// que se agota entrega silencio en lugar de cortar la mezcla.
///
/// Cuando el source envuelto deja de entregar muestras se dispara
/// <see cref="EndOfStream"/> una sola vez.
/// </summary>
public sealed class PausableSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    /// <summary>
    /// This is never reset, so one wrapper raises EndOfStream at most once in its lifetime; a new
    /// source needs a new wrapper.
    /// </summary>
    private bool _eofFired;

    public PausableSampleProvider(ISampleProvider source) => _source = source;

    /// <summary>Cuando es <see langword="true"/>, emite silencio en lugar de pedir
    /// muestras al source.</summary>
    public bool IsPaused { get; set; }

    /// <summary>Lo expone el proveedor padre intacto — la lectura de formato
    /// (sample rate / canales) se configura sobre el source envuelto, no sobre
    /// la capa de pausa.</summary>
    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>EOF detectado en el source envuelto. Mientras está en pausa no se
    /// lee del source, así que la pausa no dispara este evento.</summary>
    public event Action? EndOfStream;

    public int Read(float[] buffer, int offset, int count)
    {
        if (IsPaused)
        {
            // Reporting a full count while paused keeps the mixer treating this input as live, so
            // it is not dropped from the mix.
            Array.Clear(buffer, offset, count);
            return count;
        }

        int read = _source.Read(buffer, offset, count);
        // The short tail is padded with silence, and the return below is always count, so an
        // exhausted source keeps feeding silence instead of leaving the mix.
        if (read < count) Array.Clear(buffer, offset + read, count - read);

        // Disparar el EOF UNA sola vez — el mixer sigue llamando Read tras el fin
        // del source, y no queremos avisar por un mismo track dos veces.
        if (read == 0 && !_eofFired)
        {
            _eofFired = true;
            EndOfStream?.Invoke();
        }
        return count;
    }
}
