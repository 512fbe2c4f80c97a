// Sustituto de SoundTouch.Net (no servido por NuGet aquí): SoundTouchProcessor con procesado real.
// Tempo = estiramiento en el tiempo que conserva el tono (WSOLA, ventana Hann de ~40 ms con solape del 50 %
// y búsqueda de ±8 ms del mejor encaje); Rate = remuestreo por interpolación lineal (velocidad y tono juntos).
// Se aplican en ese orden; salida ≈ entrada / (Rate × Tempo). Muestras float intercaladas.
using System.Runtime.InteropServices;

namespace SoundTouch;

public class SoundTouchProcessor
{
    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public double Rate { get; set; } = 1.0;
    public double Tempo { get; set; } = 1.0;

    private readonly List<float> _in = new();   // entrada pendiente del estiramiento (Tempo)
    private readonly List<float> _mid = new();  // estirado, pendiente del remuestreo (Rate)
    private readonly List<float> _out = new();  // listo para ReceiveSamples
    private double _inPos;                      // posición nominal (frames) del próximo segmento en _in
    private double _ratePos;                    // posición fraccionaria (frames) del remuestreo en _mid
    private float[] _win = [], _tail = [], _target = [];

    public void PutSamples(float[] samples, int numFrames)
    {
        _in.AddRange(samples.AsSpan(0, numFrames * Channels));
        Process();
    }

    public int ReceiveSamples(float[] output, int maxFrames)
    {
        int frames = Math.Min(maxFrames, _out.Count / Channels);
        _out.CopyTo(0, output, 0, frames * Channels);
        _out.RemoveRange(0, frames * Channels);
        return frames;
    }

    /// <summary>Empuja lo que queda en las ventanas rellenando con silencio y deja el procesador vacío.</summary>
    public void Flush()
    {
        if (_in.Count + _mid.Count == 0) return;
        _in.AddRange(new float[(SampleRate / 25 + 2 * (SampleRate / 125) + 2) * Channels]);
        Process();
        _in.Clear(); _mid.Clear(); _inPos = _ratePos = 0; _target = [];
        Array.Clear(_tail);
    }

    private void Process()
    {
        int ch = Channels;
        double tempo = Tempo, rate = Rate;
        if (Math.Abs(tempo - 1) < 1e-3)
        {
            _mid.AddRange(_in); _in.Clear(); _inPos = 0; _target = []; Array.Clear(_tail);
        }
        else Stretch(tempo, ch);

        // Remuestreo lineal: avanza 'rate' frames de entrada por cada frame de salida.
        var mid = CollectionsMarshal.AsSpan(_mid);
        int frames = mid.Length / ch;
        while (_ratePos + 1 < frames)
        {
            int p = (int)_ratePos;
            float f = (float)(_ratePos - p);
            for (int k = 0; k < ch; k++)
                _out.Add(mid[p * ch + k] + (mid[(p + 1) * ch + k] - mid[p * ch + k]) * f);
            _ratePos += rate;
        }
        int used = Math.Min((int)_ratePos, frames);
        _mid.RemoveRange(0, used * ch);
        _ratePos -= used;
    }

    private void Stretch(double tempo, int ch)
    {
        int n = Math.Max(2, SampleRate / 25) & ~1, hs = n / 2, delta = SampleRate / 125;
        if (_win.Length != n)
        {
            _win = new float[n];
            for (int i = 0; i < n; i++) _win[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n));
            _tail = new float[hs * ch]; _target = [];
        }
        while (_in.Count / ch >= (int)_inPos + delta + n)
        {
            var x = CollectionsMarshal.AsSpan(_in);
            int nominal = (int)_inPos, best = nominal;
            if (_target.Length > 0)
            {
                // El segmento que mejor continúa al anterior (correlación normalizada, 1 de cada 4 frames).
                double bestScore = double.MinValue;
                for (int c = Math.Max(0, nominal - delta); c <= nominal + delta; c++)
                {
                    double dot = 0, energy = 1e-9;
                    for (int i = 0; i < hs * ch; i += 4 * ch)
                        for (int k = 0; k < ch; k++)
                        {
                            float v = x[c * ch + i + k];
                            dot += v * _target[i + k];
                            energy += v * v;
                        }
                    double score = dot / Math.Sqrt(energy);
                    if (score > bestScore) { bestScore = score; best = c; }
                }
            }
            else _target = new float[hs * ch];

            for (int i = 0; i < hs * ch; i++)
                _mid.Add(_tail[i] + x[best * ch + i] * _win[i / ch]);
            for (int i = 0; i < hs * ch; i++)
            {
                float v = x[(best + hs) * ch + i];
                _target[i] = v;
                _tail[i] = v * _win[hs + i / ch];
            }
            _inPos += hs * tempo;
            int drop = Math.Max(0, (int)_inPos - delta);
            _in.RemoveRange(0, drop * ch);
            _inPos -= drop;
        }
    }
}
