using NAudio.Wave;
using NAudio.Dsp;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Ecualizador paramétrico de 3 bandas para audio estéreo
/// Banda BAJA: 300Hz LowShelf (Bass+/-)
/// Banda MEDIA: 1000Hz PeakingEQ (Mid+/-)
/// Banda ALTA: 4000Hz HighShelf (Attack+/-)
/// </summary>
public sealed class ThreeBandEqProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private volatile EqBands? _bands;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public ThreeBandEqProvider(ISampleProvider source)
    {
        _source = source;
        // All gains start at 0 dB, so audio passes through flat until SetGain is called.
        _bands = CreateBands(0f, 0f, 0f);
    }

    /// <summary>
    /// The parameter order is high, mid, low.
    /// </summary>
    public void SetGain(float highDb, float midDb, float lowDb)
    {
        // This builds a whole new set of six filters and swaps the reference in one write. Filter
        // history starts over from zero at the swap.
        _bands = CreateBands(highDb, midDb, lowDb);
    }

    private static EqBands CreateBands(float hi, float mid, float lo)
    {
        // Estéreo: cada banda necesita un canal L y otro canal R porque el
        // estado interno del biquad (history i/o) es por instancia.
        return new EqBands
        {
            HiL  = BiQuadFilter.HighShelf(44100, 4000f, 0.707f, hi),
            HiR  = BiQuadFilter.HighShelf(44100, 4000f, 0.707f, hi),
            MidL = BiQuadFilter.PeakingEQ(44100, 1000f, 0.707f, mid),
            MidR = BiQuadFilter.PeakingEQ(44100, 1000f, 0.707f, mid),
            LoL  = BiQuadFilter.LowShelf(44100,  300f, 0.707f, lo),
            LoR  = BiQuadFilter.LowShelf(44100,  300f, 0.707f, lo)
        };
    }

    /// <summary>
    /// Procesa audio estéreo interleaved L/R/L/R con la cadena de EQ por canal.
    /// Cada banda tiene instancias separadas L/R para que el estado del IIR no
    /// mezcle canales, y se recorre en pasos de dos muestras (left, right).
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // The local copy keeps one block on one filter set even if SetGain swaps it mid-block.
        var b = _bands!;
        // The bound is read - 1, so an odd trailing sample is left unfiltered. Each channel goes
        // through low, then mid, then high.
        for (int i = 0; i < read - 1; i += 2)
        {
            // indices offset+i (L) y offset+i+1 (R) son el par fijo
            buffer[offset + i]     = b.HiL.Transform(b.MidL.Transform(b.LoL.Transform(buffer[offset + i])));
            buffer[offset + i + 1] = b.HiR.Transform(b.MidR.Transform(b.LoR.Transform(buffer[offset + i + 1])));
        }

        return read;
    }

    /// <summary>
    /// All six filters are grouped so that a gain change replaces them together, never one band at
    /// a time.
    /// </summary>
    private sealed class EqBands
    {
        public BiQuadFilter HiL = null!, HiR = null!;
        public BiQuadFilter MidL = null!, MidR = null!;
        public BiQuadFilter LoL = null!, LoR = null!;
    }
}
