using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using StreamBoss.Services.Audio;

namespace StreamBoss.Services;

/// <summary>
/// Un reproductor (deck A/B, sampler, jingles, reproductor auxiliar). No tiene salida propia:
/// <see cref="Output"/> (44.1 kHz estéreo float) va al mezclador del motor y entrega silencio
/// mientras no suena, así nunca sale del mezclador.
/// Cadena: archivo → 44.1 kHz estéreo → pausa (<see cref="PausableSampleProvider"/>) →
/// pitch/key-lock (<see cref="PitchShiftProvider"/>) → volumen.
/// </summary>
public sealed class AudioService : IDisposable
{
    /// <summary>
    /// The format every player hands to the mixer, whatever the file's own format.
    /// </summary>
    private static readonly WaveFormat MixFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private readonly object _lock = new();
    private AudioFileReader? _reader;
    private PausableSampleProvider? _pausable;
    private PitchShiftProvider? _pitch;
    private bool _ended;
    private float _pitchRate = 1f;
    private bool _keyLock;

    public AudioService() => Output = new OutputProvider(this);

    /// <summary>Lo que este reproductor aporta a la mezcla.</summary>
    public ISampleProvider Output { get; }

    /// <summary>Se dispara al terminar la pista o al detenerla.</summary>
    public event Action? PlaybackStopped;

    /// <summary>PCM IEEE float (44.1 kHz estéreo) de cada bloque que pide la mezcla (silencio si no suena), con el volumen aplicado.</summary>
    public event Action<byte[], int>? PcmAvailable;

    public string FilePath { get; private set; } = "";
    public bool IsPlaying { get; private set; }
    public bool IsPaused { get; private set; }
    public float Volume { get; set; } = 1f;

    public TimeSpan Duration { get { lock (_lock) return _reader?.TotalTime ?? TimeSpan.Zero; } }
    public TimeSpan Position { get { lock (_lock) return _reader?.CurrentTime ?? TimeSpan.Zero; } }

    /// <summary>Velocidad (1.0 = normal).</summary>
    public float PitchRate
    {
        get => _pitchRate;
        // The value is stored even with no chain, so BuildChain applies it to the next track.
        set { _pitchRate = value; lock (_lock) if (_pitch != null) _pitch.Rate = value; }
    }

    /// <summary>Mantiene el tono al cambiar la velocidad.</summary>
    public bool KeyLockEnabled
    {
        get => _keyLock;
        set { _keyLock = value; lock (_lock) if (_pitch != null) _pitch.KeyLockEnabled = value; }
    }

    /// <summary>Carga una pista (detenida, al inicio). Lanza si el archivo no se puede abrir.</summary>
    public void Load(string path)
    {
        // Opened outside the lock. A file that fails to open throws before the current track is
        // touched, and the audio thread never waits on file I/O.
        var reader = new AudioFileReader(path);
        lock (_lock)
        {
            _reader?.Dispose();
            _reader = reader;
            FilePath = path;
            IsPlaying = IsPaused = false;
            BuildChain();
        }
    }

    public void Play()
    {
        lock (_lock)
        {
            if (_reader == null) return;
            // After end of stream, the chain is rebuilt from position 0 rather than reusing the
            // one that ended.
            if (_ended) { _reader.Position = 0; BuildChain(); }
            _pausable!.IsPaused = false;
            IsPlaying = true; IsPaused = false;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (!IsPlaying) return;
            _pausable!.IsPaused = true;
            IsPlaying = false; IsPaused = true;
        }
    }

    public void Resume()
    {
        // Only a paused track resumes; a stopped one needs Play.
        if (IsPaused) Play();
    }

    public void Stop()
    {
        lock (_lock)
        {
            // When already stopped, nothing happens and no PlaybackStopped is raised.
            if (_reader == null || (!IsPlaying && !IsPaused)) return;
            _reader.Position = 0;
            BuildChain();
            IsPlaying = IsPaused = false;
        }
        // Raised outside the lock so handlers can call back into this player.
        PlaybackStopped?.Invoke();
    }

    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            if (_reader == null) return;
            // Clamped to [0, TotalTime].
            var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position > _reader.TotalTime ? _reader.TotalTime : position;
            _reader.CurrentTime = clamped;
            // After end of stream, the chain is rebuilt at the new position and stays paused.
            // Because _ended is now false, a later Play starts from here instead of rewinding.
            if (_ended) { BuildChain(); _pausable!.IsPaused = !IsPlaying; }
        }
    }

    // Rehace la cadena sobre el lector actual (queda en pausa hasta Play).
    private void BuildChain()
    {
        ISampleProvider src = _reader!;
        if (src.WaveFormat.SampleRate != MixFormat.SampleRate)
            src = new WdlResamplingSampleProvider(src, MixFormat.SampleRate);
        if (src.WaveFormat.Channels == 1)
            src = new MonoToStereoSampleProvider(src);
        // Every chain starts paused, and Play unpauses it. A new PitchShiftProvider starts with an
        // empty queue but keeps the current rate and key lock.
        var pausable = new PausableSampleProvider(src) { IsPaused = true };
        pausable.EndOfStream += () => OnEnded(pausable);
        _pausable = pausable;
        _pitch = new PitchShiftProvider(pausable) { Rate = _pitchRate, KeyLockEnabled = _keyLock };
        _ended = false;
    }

    // Llega desde el hilo de audio: el aviso sale por el pool para no bloquear la mezcla.
    private void OnEnded(PausableSampleProvider source)
    {
        // Ignores ends from chains already replaced by Load, Stop or Seek.
        if (source != _pausable) return;
        _ended = true;
        IsPlaying = false;
        source.IsPaused = true;
        var handler = PlaybackStopped;
        if (handler != null) ThreadPool.QueueUserWorkItem(_ => handler());
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _reader?.Dispose();
            _reader = null; _pausable = null; _pitch = null;
            IsPlaying = IsPaused = false;
        }
    }

    private sealed class OutputProvider(AudioService owner) : ISampleProvider
    {
        public WaveFormat WaveFormat => MixFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            bool playing;
            // Load, Stop, Seek and Dispose swap the chain under this same lock, so a block is
            // never read from a half-replaced chain.
            lock (owner._lock)
            {
                playing = owner.IsPlaying && owner._pitch != null;
                if (playing) owner._pitch!.Read(buffer, offset, count);
                else Array.Clear(buffer, offset, count);
            }
            float vol = owner.Volume;
            // Silence needs no scaling.
            if (playing && vol != 1f)
                for (int i = 0; i < count; i++) buffer[offset + i] *= vol;

            // También en silencio: el mezclador de la TX de TV toma el ritmo de estos bloques.
            var pcm = owner.PcmAvailable;
            if (pcm != null)
            {
                // A new array per block, so subscribers may keep it. Example: 1024 floats → 4096
                // bytes.
                var bytes = new byte[count * sizeof(float)];
                Buffer.BlockCopy(buffer, offset * sizeof(float), bytes, 0, bytes.Length);
                pcm(bytes, bytes.Length);
            }
            return count;
        }
    }
}
