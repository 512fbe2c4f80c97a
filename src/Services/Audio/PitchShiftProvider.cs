using NAudio.Wave;
using SoundTouch;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Sample provider wrapper que aplica cambio de velocidad y pitch usando SoundTouch.
///
/// Modos:
/// - Rate 1.0 + KeyLock off = original
/// - Rate > 1.0 + KeyLock off = más rápido/agudo (cheap tape-style pitch up)
/// - Rate > 1.0 + KeyLock on = más rápido SIN cambio de pitch (usa Tempo knob)
/// - Rate < 1.0 + KeyLock off = más lento/grave (cheap tape-style slow down)
///
/// Implementación: lee del source en chunks, alimenta el procesador SoundTouch,
/// recoge hasta tener suficiente output y lo entrega al consumidor.
/// </summary>
public sealed class PitchShiftProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly SoundTouchProcessor _st = new();
    private readonly float[] _scratchIn;
    private readonly float[] _scratchOut;
    private readonly Queue<float> _outQueue = new();
    private volatile float _rate = 1.0f;
    private volatile bool _keyLock;
    private readonly object _stLock = new();

    // Stereo = 2 channels
    private const int Channels = 2;
    /// <summary>
    /// Frames per chunk, so the scratch buffers hold 2048 × 2 = 4096 floats. Channels is fixed at
    /// 2, so the source must be stereo interleaved; AudioService always feeds it stereo.
    /// </summary>
    private const int FrameChunk = 2048;

    public PitchShiftProvider(ISampleProvider source)
    {
        _source = source;
        _scratchIn = new float[FrameChunk * Channels];
        _scratchOut = new float[FrameChunk * Channels];
        _st.SampleRate = source.WaveFormat.SampleRate;
        _st.Channels = Channels;
        _st.Rate = 1.0;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Velocidad de reproducción. 1.0 = normal · 1.1 = 10% más rápido · 0.9 = 10% más lento.</summary>
    public float Rate
    {
        get => _rate;
        set
        {
            _rate = value;
            ApplyRate();
        }
    }

    /// <summary>True = mantener pitch original al cambiar velocidad (KEY_LOCK).</summary>
    public bool KeyLockEnabled
    {
        get => _keyLock;
        set
        {
            // An unchanged value skips both the lock and the SoundTouch update.
            if (_keyLock == value) return;
            _keyLock = value;
            ApplyRate();
        }
    }

    private void ApplyRate()
    {
        // Shares the lock with Read, so parameters never change between the PutSamples and
        // ReceiveSamples of one chunk.
        lock (_stLock)
        {
            // Example: at rate 1.1 with key lock on, pitch stays the same and playback runs 10%
            // faster. With key lock off, it is 10% faster and higher.
            if (_keyLock)
            {
                _st.Rate = 1.0;   // sin cambio de velocidad — pitch real original
                _st.Tempo = _rate; // tempo afecta solo duración (time-stretch)
            }
            else
            {
                _st.Tempo = 1.0;
                _st.Rate = _rate; // rate afecta pitch+duración (tape-style)
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Bypass si rate == 1.0 (sin procesado)
        if (Math.Abs(_rate - 1f) < 0.0005f)
        {
            // Dropping queued output keeps audio processed at an old rate from playing when
            // processing resumes.
            _outQueue.Clear();
            return _source.Read(buffer, offset, count);
        }

        // Llenar la cola hasta tener suficiente para entregar
        while (_outQueue.Count < count)
        {
            // Reads are counted in floats; frames are floats / 2.
            int inRead = _source.Read(_scratchIn, 0, _scratchIn.Length);
            int inFrames = inRead / Channels;
            lock (_stLock)
            {
                if (inFrames == 0)
                {
                    // EOF en el source — flush del SoundTouch para recibir lo restante
                    _st.Flush();
                }
                else
                {
                    _st.PutSamples(_scratchIn, inFrames);
                }

                // Drenar lo que SoundTouch tenga listo
                int outFrames;
                // ReceiveSamples counts frames. Draining until it returns zero moves everything
                // SoundTouch has ready into the queue.
                do
                {
                    outFrames = _st.ReceiveSamples(_scratchOut, FrameChunk);
                    for (int i = 0; i < outFrames * Channels; i++)
                        _outQueue.Enqueue(_scratchOut[i]);
                } while (outFrames > 0);
            }

            // Leaves the loop at end of source once nothing more comes out. The rest of the block
            // is zero-filled below, and count is still returned.
            if (inFrames == 0 && _outQueue.Count == 0)
                break;
        }

        int sampled = Math.Min(count, _outQueue.Count);
        for (int i = 0; i < sampled; i++)
            buffer[offset + i] = _outQueue.Dequeue();
        for (int i = sampled; i < count; i++)
            buffer[offset + i] = 0f;
        return count;
    }
}
