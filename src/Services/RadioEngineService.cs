using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;
using StreamBoss.Models;
using StreamBoss.Services.Audio;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;

namespace StreamBoss.Services;

/// <summary>
/// Owns the decks, sampler clips, jingle player and microphone input, all mixed at 44.1 kHz stereo
/// float. After the mixer the chain is master volume, EQ, effects, compressor, limiter, master
/// meter and tee. The tee feeds the monitor output, the stream encoder and MasterPcmAvailable.
/// </summary>
public sealed class RadioEngineService : IDisposable
{
    /// <summary>
    /// The constructor opens and starts the monitor output, so touching Instance starts audio
    /// playback.
    /// </summary>
    public static readonly RadioEngineService Instance = new();

    // ─────────────────────────────────────────────
    // CROSSFADER (equal-power)
    // ─────────────────────────────────────────────
    private float _crossfaderPosition = 0.5f;
    public float CrossfaderPosition
    {
        get => _crossfaderPosition;
        // Clamped to 0..1. 0 sends all gain to A, 1 all to B.
        set { _crossfaderPosition = Math.Clamp(value, 0f, 1f); ApplyDeckVolumes(); CrossfaderPositionChanged?.Invoke(_crossfaderPosition); }
    }
    public event Action<float>? CrossfaderPositionChanged;

    // ─────────────────────────────────────────────
    // DECK VOLUMES — multiplicados por el crossfader + jingle ducking + mic ducking + relay ducking + música
    // ─────────────────────────────────────────────
    private float _channelVolumeA = 1f;
    public float ChannelVolumeA
    {
        get => _channelVolumeA;
        set { _channelVolumeA = Math.Clamp(value, 0f, 1f); ApplyDeckVolumes(); }
    }
    private float _channelVolumeB = 1f;
    public float ChannelVolumeB
    {
        get => _channelVolumeB;
        set { _channelVolumeB = Math.Clamp(value, 0f, 1f); ApplyDeckVolumes(); }
    }

    /// <summary>Volumen maestro de los DOS decks (el fader MUSIC de la mesa).</summary>
    private float _musicVolume = 1f;
    public float MusicVolume
    {
        get => _musicVolume;
        set { _musicVolume = Math.Clamp(value, 0f, 1f); ApplyDeckVolumes(); }
    }

    private float _jingleDuckFactor = 1f;
    private float _micDuckFactor = 1f;
    private float _relayDuckFactor = 1f;

    /// <summary>
    /// Recalcula el volumen efectivo de los dos decks combinando el crossfader (equal-power), el
    /// volumen de canal, los factores de ducking (jingle, mic, relay) y el volumen global de música.
    /// Debe llamarse SIEMPRE tras tocar cualquiera de esos valores o <see cref="AudioService.Volume"/>.
    /// </summary>
    public void ApplyDeckVolumes()
    {
        // Equal-power curve. At 0.5 both gains are cos 45° ≈ 0.707 (−3 dB), and gainA² + gainB² is
        // always 1, so a centred fade keeps the same loudness.
        double angle = _crossfaderPosition * Math.PI / 2.0;
        double gainA = Math.Cos(angle);
        double gainB = Math.Sin(angle);
        float duckMultiplier = _jingleDuckFactor * _micDuckFactor * _relayDuckFactor;
        // When only one deck is playing it gets full gain whatever the crossfader position. This
        // is decided only when this method runs.
        bool exclusiveA = DeckA.IsPlaying && !DeckB.IsPlaying;
        bool exclusiveB = DeckB.IsPlaying && !DeckA.IsPlaying;
        float crossfadeA = exclusiveA ? 1f : (float)gainA;
        float crossfadeB = exclusiveB ? 1f : (float)gainB;
        // Every factor multiplies. Channel 1 × crossfade 0.707 × mic duck 0.22 × music 1 gives ≈
        // 0.156.
        DeckA.Volume = _channelVolumeA * crossfadeA * duckMultiplier * _musicVolume;
        DeckB.Volume = _channelVolumeB * crossfadeB * duckMultiplier * _musicVolume;
    }

    /// <summary>
    /// Relay inteligente: mientras la IA habla (con o sin música de fondo), la música baja a 0 de
    /// golpe — sin ramp; se restaura a 1 en cuanto el audio de la IA se vacía por completo.
    /// </summary>
    public void SetRelayDucking(bool active)
    {
        // Jumps between 0 and 1 without a ramp. Because it multiplies the other factors, 0
        // silences both decks whatever their other settings.
        _relayDuckFactor = active ? 0f : 1f;
        ApplyDeckVolumes();
    }

    // ─────────────────────────────────────────────
    // MIC DUCKING — cuando el micro es perceptible, los decks bajan su volumen;
    // si el micro calla durante un tiempo de gracia, los decks vuelven a subir
    // ─────────────────────────────────────────────
    private const float MicTalkThreshold = 0.020f;
    private const float MicDuckTarget = 0.22f;
    private static readonly TimeSpan MicDuckHangover = TimeSpan.FromMilliseconds(500);
    private const float DuckAttack = 0.35f;
    private const float DuckRelease = 0.12f;

    private DateTime _micLastLoud = DateTime.MinValue;

    /// <summary>
    /// Runs on every microphone peak. A peak above the threshold keeps the duck active for 500 ms.
    /// Each call closes 35% of the gap when going down and 12% when coming back up: from 1 towards
    /// 0.22 the first call gives 1 + 0.35 × (−0.78) ≈ 0.727. The speed therefore depends on how
    /// often PeakAvailable fires.
    /// </summary>
    private void OnMicPeakForDucking(float peak)
    {
        if (peak > MicTalkThreshold)
            _micLastLoud = DateTime.UtcNow;

        bool talking = (DateTime.UtcNow - _micLastLoud) < MicDuckHangover;
        float target = talking ? MicDuckTarget : 1f;

        // Suavizado exponencial: baja rápido cuando se detecta voz, vuelve suave al "release"
        _micDuckFactor += ((target < _micDuckFactor) ? DuckAttack : DuckRelease) * (target - _micDuckFactor);

        ApplyDeckVolumes();
    }

    // ─────────────────────────────────────────────
    // JINGLE DUCKING — ramp fluido (25% step, 15ms timer, snap-to-target < 1%)
    // ─────────────────────────────────────────────
    private float _jingleDuckTarget = 1f;
    private System.Threading.Timer? _jingleDuckRampTimer;
    private readonly object _duckLock = new();
    private const float JingleDuckRampStep = 0.25f;

    /// <summary>
    /// Only one ramp timer exists. A new target during a ramp just changes where the running ramp
    /// is heading.
    /// </summary>
    private void RampJingleDuck(float target)
    {
        lock (_duckLock)
        {
            _jingleDuckTarget = target;
            if (_jingleDuckRampTimer != null) return;
            // Due time 0: the first step runs immediately, then every 15 ms.
            _jingleDuckRampTimer = new System.Threading.Timer(_ => RampStep(), null, 0, 15);
        }
    }

    /// <summary>
    /// Each step covers 25% of the remaining gap and snaps once it is under 0.01. From 1 to 0.22
    /// that takes 17 ticks, about a quarter of a second.
    /// </summary>
    private void RampStep()
    {
        lock (_duckLock)
        {
            float diff = _jingleDuckTarget - _jingleDuckFactor;
            bool atTarget = Math.Abs(diff) < 0.01f;
            _jingleDuckFactor = atTarget ? _jingleDuckTarget : _jingleDuckFactor + diff * JingleDuckRampStep;
            if (atTarget)
            {
                _jingleDuckRampTimer?.Dispose();
                _jingleDuckRampTimer = null;
            }
        }
        // Deck volumes are applied outside the lock.
        ApplyDeckVolumes();
    }

    // ─────────────────────────────────────────────
    // MASTER VOLUME
    // ─────────────────────────────────────────────
    private readonly VolumeSampleProvider _masterVolume;
    /// <summary>
    /// Master volume sits right after the mixer, so it affects the monitor, the stream and
    /// recordings. MonitorGain sets only the output device volume, after the tee, so it never
    /// changes what is streamed or recorded.
    /// </summary>
    public float MasterVolume { get => _masterVolume.Volume; set => _masterVolume.Volume = Math.Clamp(value, 0f, 1f); }

    // ─────────────────────────────────────────────
    // MONITOR GAIN — solo volumen del canal de salida del PC (dispositivo separado)
    // ─────────────────────────────────────────────
    public float MonitorGain { get => _monitorOut.Volume; set => _monitorOut.Volume = Math.Clamp(value, 0f, 1f); }

    // ─────────────────────────────────────────────
    // MASTER DSP — EQ de 3 bandas + efectos + compresor + limitador
    // Van DESPUÉS del mixer y ANTES del medidor, como cualquier consola real.
    // ─────────────────────────────────────────────
    // ─────────────────────────────────────────────
    // NUEVO — METERS
    // ─────────────────────────────────────────────
    private readonly PeakMeterProvider _meterA;
    private readonly PeakMeterProvider _meterB;
    private readonly PeakMeterProvider _masterPeakMeter;
    /// <summary>
    /// Deck meters measure each deck before the mixer and the master chain.
    /// </summary>
    public float PeakA => _meterA.Peak;
    public float PeakB => _meterB.Peak;
    public float MasterPeak => _masterPeakMeter.Peak;

    private readonly ThreeBandEqProvider _masterEq;
    private readonly EffectsChainProvider _effectsChain;
    private readonly MasterCompressorProvider _masterCompressor;
    private readonly MasterLimiterProvider _masterLimiter;

    public void SetMasterEq(float highDb, float midDb, float lowDb) => _masterEq.SetGain(highDb, midDb, lowDb);

    public void SetEffectEnabled(string tag, bool enabled) => _effectsChain.SetEnabled(tag, enabled);
    public void SetEffectDepth(string tag, float value) => _effectsChain.SetDepth(tag, value);
    public void SetEffectResonance(string tag, float value) => _effectsChain.SetResonance(tag, value);
    public void SetEffectDryWet(string tag, float value) => _effectsChain.SetDryWet(tag, value);

    // ─────────────────────────────────────────────
    // NUEVO — PÚBLICO MÍNIMO
    // ─────────────────────────────────────────────
    public AudioService DeckA { get; } = new();
    public AudioService DeckB { get; } = new();

    // Metadatos por deck — independientes de la lógica de negocio.
    public DeckMeta MetaA { get; set; } = new();
    public DeckMeta MetaB { get; set; } = new();

    /// <summary>Se dispara al cargar una pista en un deck, con su título, BPM y tonalidad
    /// (o "—" si no se conocen).</summary>
    public event Action<string /* "A"|"B" */, string /* title */, string /* bpm */, string /* key */>? DeckTrackLoaded;

    /// <summary>
    /// Se dispara cuando se estima el BPM de una pista SIN tag (<see cref="BpmEstimator"/>), para que
    /// los consumidores que no leen <c>MetaA/MetaB</c> directamente se actualicen, igual que
    /// <see cref="DeckTrackLoaded"/> ya hacía con el título al cargar.
    /// </summary>
    public event Action<string /* "A"|"B" */, string /* bpm (ej. "133.0") */>? BpmEstimated;

    /// <summary>PCM del master (IEEE float) tal como sale al aire, para consumidores RAW (p. ej. WAV).</summary>
    public event Action<byte[], int>? MasterPcmAvailable;

    public AudioService Sample0 { get; } = new();
    public AudioService Sample1 { get; } = new();
    public AudioService Sample2 { get; } = new();
    public AudioService Sample3 { get; } = new();
    public AudioService JinglePlayer { get; } = new();

    public AutoDJEngine AutoDJ { get; }

    public string LastStreamError { get; private set; } = "";

    private RadioEngineService()
    {
        _meterA = new PeakMeterProvider(DeckA.Output);
        _meterB = new PeakMeterProvider(DeckB.Output);

        // Every mixer input must share this exact format, which is why clips are resampled and
        // RegisterMixerInput rejects anything else.
        _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        // NAudio removes an input once it returns fewer samples than asked for and raises this
        // event; clip cleanup depends on it.
        _mixer.MixerInputEnded += OnMixerInputEnded;
        _mixer.AddMixerInput(_meterA);
        _mixer.AddMixerInput(_meterB);
        _mixer.AddMixerInput(Sample0.Output);
        _mixer.AddMixerInput(Sample1.Output);
        _mixer.AddMixerInput(Sample2.Output);
        _mixer.AddMixerInput(Sample3.Output);
        _mixer.AddMixerInput(MicrophoneService.Instance.Output);
        _mixer.AddMixerInput(JinglePlayer.Output);

        _masterVolume = new VolumeSampleProvider(_mixer) { Volume = 1f };
        _masterEq = new ThreeBandEqProvider(_masterVolume);
        _effectsChain = new EffectsChainProvider(_masterEq);
        // Dynamic Power — compresor maestro AUTÓNOMO, NO es un efecto one-shot de la lista
        // Intro/Outro/Power/Flange: suena por su cuenta en cuanto el master cruza su umbral, como una
        // auténtica consola/emisora. Por eso NO va dentro de _effectsChain. Colocado ANTES del limitador
        // (para que un transitorio que aún exceda algo el umbral lo recoja el clipper) y DESPUÉS del EQ y
        // del _effectsChain (para que no sea un comprimidor de un efecto aislado, sino del MIX completo ya
        // procesado). La tee/medidor/encoder/speaker siguen cuelgando del final de la cadena, así que esto
        // afecta automáticamente al monitor local Y al stream Icecast.
        _masterCompressor = new MasterCompressorProvider(_effectsChain);
        _masterLimiter = new MasterLimiterProvider(_masterCompressor);
        // Medidor MASTER — debe ir DESPUÉS del limitador (último en la cadena DSP, justo el nivel final
        // que sale al aire y a la salida de monitorización), para que el VU de salida refleje
        // EXACTAMENTE lo mismo que se está emitiendo.
        _masterPeakMeter = new PeakMeterProvider(_masterLimiter);

        // The tee hangs after the master meter, so monitor, stream and recordings all get
        // post-limiter audio.
        _tee = new TeeSampleProvider(_masterPeakMeter);
        _tee.SetTap(SamplesTapped);

        // Monitor playback starts here and reads the whole chain continuously from then on; this
        // also drives the tee taps.
        _monitorOut = new WaveOutEvent { DesiredLatency = 60, NumberOfBuffers = 2 };
        _monitorOut.Init(_tee);
        _monitorOut.Play();

        AutoDJ = new AutoDJEngine(this);
        MicrophoneService.Instance.PeakAvailable += OnMicPeakForDucking;
        AppState.DeckLoadRequested += (deck, path) =>
        {
            if (deck == "A" || deck == "B") LoadDeck(deck, path);
        };
        // The first minute tick comes one minute after construction.
        _jingleMinuteTimer = new System.Threading.Timer(_ => CheckJingleScheduleMinutes(),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void LoadDeck(string deck, string path)
    {
        // Any deck name other than "A" is treated as B.
        AudioService svc = deck == "A" ? DeckA : DeckB;
        DeckMeta meta = deck == "A" ? MetaA : MetaB;

        // If loading fails, the metadata and events are left untouched.
        try { svc.Load(path); }
        catch (Exception ex) { Log.Warning(ex, "Deck {Deck}: no se pudo cargar {Path}", deck, path); return; }

        string title = Path.GetFileNameWithoutExtension(path);
        string bpm = "—";
        string key = "—";

        try
        {
            using var tagFile = TagLib.File.Create(path);
            if (!string.IsNullOrWhiteSpace(tagFile.Tag.Title)) title = tagFile.Tag.Title;
            if (tagFile.Tag.BeatsPerMinute > 0) bpm = tagFile.Tag.BeatsPerMinute.ToString();
            if (!string.IsNullOrWhiteSpace(tagFile.Tag.InitialKey)) key = tagFile.Tag.InitialKey;
        }
        catch { }

        // The DeckMeta object is changed in place, so anyone holding MetaA or MetaB sees the new
        // values.
        meta.Title = title; meta.Bpm = bpm; meta.Key = key;
        meta.FilePath = path;
        ApplyDeckVolumes(); // el volumen de canal ya se importó antes de cargar — respetar el crossfader
        DeckTrackLoaded?.Invoke(deck, title, bpm, key);

        // Fallback propio de detección de BPM: si el tag ID3 no trae BPM, lo estimamos por detección de
        // picos de amplitud sobre el archivo (off-thread, no bloquea la carga).
        if (bpm == "—")
        {
            Task.Run(() =>
            {
                double est = StreamBoss.Services.Audio.BpmEstimator.EstimateBpm(path);
                if (est <= 0) return; // no se pudo estimar con confianza — se queda "—"
                // Drops a result that belongs to a track already replaced; reloading the same path
                // still passes this check.
                if (meta.FilePath != path) return; // el deck ya cargó otra pista mientras se estimaba
                string estStr = est.ToString("0.0");
                meta.Bpm = estStr;
                // Raised on a thread-pool thread.
                BpmEstimated?.Invoke(deck, estStr);
            });
        }

        if (_streaming && _icecast != null)
        {
            var s = AppSettingsService.Instance.Current;
            _ = _icecast.UpdateMetadataAsync(s.ActiveServerHost, s.ActiveServerPort,
                s.ActiveServerMountpoint, s.ActiveServerPassword, title, $"Deck {deck}");
        }
    }

    /// <summary>Reproduce un one-shot mono (sample/fragmento) mezclándolo en el stream/monitor.</summary>
    public void PlayOneShotMono(float[] monoSamples)
    {
        // The samples are taken as 44.1 kHz mono without resampling.
        if (monoSamples.Length == 0) return;
        var provider = new MonoToStereoSampleProvider(new MonoOneShotProvider(monoSamples));
        _mixer.AddMixerInput(provider);
    }

    /// <summary>Reproduce un one-shot estéreo ya en el formato de salida (44.1kHz/2ch IEEE float).</summary>
    public void PlayOneShotStereo(float[] interleavedStereo)
    {
        if (interleavedStereo.Length == 0) return;
        // Data must already be interleaved 44.1 kHz stereo; nothing is converted.
        _mixer.AddMixerInput(new StereoOneShotProvider(interleavedStereo));
    }

    // ─────────────────────────────────────────────
    // SAMPLER DE AUDIO — clips al vuelo, independientes y mezclables.
    // ─────────────────────────────────────────────
    private readonly List<VolumeSampleProvider> _activeClips = new();
    // Reader por clip, para DISPOSE real del archivo al parar/terminar.
    private readonly Dictionary<VolumeSampleProvider, AudioFileReader> _activeClipReaders = new();
    /// <summary>
    /// Callback opcional por clip — se invoca cuando el clip termina solo o se detiene.
    /// </summary>
    private readonly Dictionary<VolumeSampleProvider, Action> _clipEndCallbacks = new();
    /// <summary>
    /// _activeClips also serves as the lock for the reader and callback dictionaries.
    /// </summary>
    private float _clipVolume = 0.85f;

    public float ClipVolume
    {
        get => _clipVolume;
        set
        {
            _clipVolume = Math.Clamp(value, 0f, 1f);
            lock (_activeClips)
                foreach (var c in _activeClips) c.Volume = _clipVolume;
        }
    }

    /// <summary>
    /// Reproduce un archivo completo (WAV/MP3/OGG/… soportado por NAudio) como one-shot y devuelve su
    /// duración total además del handle del clip (para detenerlo después). Retorna duración 0 + null si el
    /// archivo falla al abrir. El clip se libera solo al terminar.
    /// </summary>
    public (TimeSpan Duration, VolumeSampleProvider? Handle) PlayClipFile(string path, Action? onEnded = null)
    {
        // Any sample rate is resampled to 44.1 kHz and mono is widened to stereo so the clip fits
        // the mixer format. A failure returns (0, null) and nothing is registered.
        if (!File.Exists(path)) return (TimeSpan.Zero, null);
        try
        {
            var reader = new AudioFileReader(path);
            var resampler = new WdlResamplingSampleProvider(reader, 44100);
            ISampleProvider src = resampler.WaveFormat.Channels == 1
                ? new MonoToStereoSampleProvider(resampler)
                : resampler;
            var clip = new VolumeSampleProvider(src) { Volume = _clipVolume };
            // Registered before being added to the mixer, so an end reported from the audio thread
            // always finds the entry.
            lock (_activeClips) { _activeClips.Add(clip); _activeClipReaders[clip] = reader; if (onEnded != null) _clipEndCallbacks[clip] = onEnded; }
            _mixer.AddMixerInput(clip);
            // The duration comes from the source file and is not changed by resampling.
            return (reader.TotalTime, clip);
        }
        catch { return (TimeSpan.Zero, null); }
    }

    /// <summary>Para un clip one-shot concreto.</summary>
    public void StopClip(VolumeSampleProvider? handle)
    {
        if (handle == null) return;
        System.Action? endCb = null;
        lock (_activeClips)
        {
            // Remove returning false means the clip has already ended or been stopped, so the
            // reader is never disposed twice and the callback never runs twice.
            if (!_activeClips.Remove(handle)) return;
            try { _mixer.RemoveMixerInput(handle); } catch { }
            if (_activeClipReaders.Remove(handle, out var reader)) { try { reader.Dispose(); } catch { } }
            _clipEndCallbacks.Remove(handle, out endCb);
        }
        // The callback runs outside the lock so it can start or stop clips itself.
        endCb?.Invoke();
    }

    // Limpia automáticamente un clip one-shot cuando el mixer reporta que su input terminó: libera su
    // reader y lanza su callback de fin.
    private void OnMixerInputEnded(object? sender, SampleProviderEventArgs e)
    {
        // Runs on the thread reading the mixer, the monitor's playback thread, so callbacks must
        // be short. One-shot providers are not VolumeSampleProviders and are ignored here.
        if (e.SampleProvider is not VolumeSampleProvider clip) return;
        Action? cb = null;
        lock (_activeClips)
        {
            if (!_activeClips.Remove(clip)) return;
            if (_activeClipReaders.Remove(clip, out var reader)) { try { reader.Dispose(); } catch { } }
            _clipEndCallbacks.Remove(clip, out cb);
        }
        cb?.Invoke();
    }

    /// <summary>Para todos los clips.</summary>
    public void StopAllClips()
    {
        List<System.Action> cbs;
        lock (_activeClips)
        {
            // Callbacks are copied before clearing and invoked after the lock is released.
            cbs = _clipEndCallbacks.Values.ToList();
            foreach (var c in _activeClips)
            {
                try { _mixer.RemoveMixerInput(c); } catch { }
                if (_activeClipReaders.Remove(c, out var reader)) { try { reader.Dispose(); } catch { } }
            }
            _activeClips.Clear();
            _clipEndCallbacks.Clear();
        }
        foreach (var cb in cbs) cb();
    }

    /// <summary>Conecta una cadena externa al mixer, para que su audio también salga al stream/monitor.</summary>
    public void RegisterMixerInput(ISampleProvider provider)
    {
        // Rejected here with a clear message instead of failing later inside the mixer.
        if (provider.WaveFormat.SampleRate != 44100 || provider.WaveFormat.Channels != 2)
            throw new ArgumentException("El input externo debe estar en 44100Hz/estéreo — usa AudioService.Output, ya normalizado.", nameof(provider));
        _mixer.AddMixerInput(provider);
    }

    public void UnregisterMixerInput(ISampleProvider provider)
    {
        try { _mixer.RemoveMixerInput(provider); } catch { }
    }

    // ─────────────────────────────────────────────
    // JINGLES Y CUÑAS
    // ─────────────────────────────────────────────
    private bool _jingleActive;
    /// <summary>
    /// Mode and the playing flags belong to the current jingle and are read by RestoreAfterJingle.
    /// </summary>
    private JingleMode _activeJingleMode;
    private bool _wasPlayingA;
    private bool _wasPlayingB;
    public bool IsJinglePlaying => _jingleActive;

    public void PlayJingle(string path, JingleMode mode, float duckFactor = MicDuckTarget)
    {
        if (!File.Exists(path)) return;
        // The previous jingle is undone first, so the snapshot below sees decks that were resumed
        // after it.
        if (_jingleActive) { JinglePlayer.PlaybackStopped -= OnJingleFinished; JinglePlayer.Stop(); RestoreAfterJingle(); }

        _activeJingleMode = mode;
        _wasPlayingA = DeckA.IsPlaying;
        _wasPlayingB = DeckB.IsPlaying;

        // Duck mode ramps the decks down; any other mode pauses the decks that were playing and
        // resumes only those afterwards.
        if (mode == JingleMode.Duck)
            RampJingleDuck(duckFactor);
        else
        {
            if (DeckA.IsPlaying) DeckA.Pause();
            if (DeckB.IsPlaying) DeckB.Pause();
        }

        _jingleActive = true;
        // Subscribed before Load and Play so an immediate end is not missed.
        JinglePlayer.PlaybackStopped += OnJingleFinished;

        try
        {
            JinglePlayer.Load(path);
            JinglePlayer.Play();
        }
        catch
        {
            // A failed load or play undoes the duck or pause, and no start event is raised.
            _jingleActive = false;
            JinglePlayer.PlaybackStopped -= OnJingleFinished;
            RestoreAfterJingle();
            return;
        }

        JingleStateChanged?.Invoke(true);
    }

    public void StopJingle()
    {
        if (!_jingleActive) return;
        JinglePlayer.PlaybackStopped -= OnJingleFinished;
        JinglePlayer.Stop();
        _jingleActive = false;
        RestoreAfterJingle();
        JingleStateChanged?.Invoke(false);
    }

    /// <summary>Se dispara al empezar (true) y al terminar (false) un jingle.</summary>
    public event Action<bool>? JingleStateChanged;

    private void OnJingleFinished()
    {
        // StopJingle unsubscribes and clears the flag first, so a late stop event does not restore
        // twice.
        if (!_jingleActive) return;
        _jingleActive = false;
        JinglePlayer.PlaybackStopped -= OnJingleFinished;
        RestoreAfterJingle();
        JingleStateChanged?.Invoke(false);
    }

    private void RestoreAfterJingle()
    {
        if (_activeJingleMode == JingleMode.Duck)
            RampJingleDuck(1f);
        else
        {
            if (_wasPlayingA) DeckA.Play();
            if (_wasPlayingB) DeckB.Play();
        }
    }

    /// <summary>songs-played: llamado cuando una canción arranca.</summary>
    public void NotifySongStarted()
    {
        // Songs that start while a jingle is playing are not counted.
        if (_jingleActive) return;
        CheckJingleScheduleSongs();
    }

    /// <summary>Conteo regresivo para UI (ej. "Pendiente en 3 canciones"). Retorna -1 si no aplica (modo minutos o sin programar).</summary>
    public int GetSongsRemaining(string path)
    {
        var schedule = JinglesCommercialsService.Instance.GetSchedule(path);
        if (schedule.ScheduleType != JingleScheduleType.EveryNSongs) return -1;
        _jingleSongCounters.TryGetValue(path, out int cnt);
        // For a schedule of 4 with 1 song counted, it returns 3.
        return Math.Max(0, schedule.ScheduleValue - cnt);
    }

    /// <summary>Conteo regresivo de minutos. -1 si no aplica.</summary>
    public int GetMinutesRemaining(string path)
    {
        var schedule = JinglesCommercialsService.Instance.GetSchedule(path);
        if (schedule.ScheduleType != JingleScheduleType.EveryNMinutes) return -1;
        _jingleMinuteCounters.TryGetValue(path, out int cnt);
        return Math.Max(0, schedule.ScheduleValue - cnt);
    }

    /// <summary>
    /// Counters advance in list order up to the first jingle that fires. The break leaves later
    /// jingles uncounted for that song, so at most one jingle plays per song.
    /// </summary>
    private void CheckJingleScheduleSongs()
    {
        foreach (var c in JinglesCommercialsService.Instance.Jingles)
        {
            var schedule = JinglesCommercialsService.Instance.GetSchedule(c.Path);
            if (schedule.ScheduleType == JingleScheduleType.EveryNSongs)
            {
                _jingleSongCounters.TryGetValue(c.Path, out int cnt);
                cnt++;
                _jingleSongCounters[c.Path] = cnt;
                // A ScheduleValue of 1 or less fires on every count.
                if (cnt >= schedule.ScheduleValue)
                {
                    _jingleSongCounters[c.Path] = 0;
                    PlayJingle(c.Path, schedule.Mode, MicDuckTarget);
                    break;
                }
            }
        }
    }

    private void CheckJingleScheduleMinutes()
    {
        // Runs on a timer thread. Minutes that pass while a jingle is playing are not counted.
        if (_jingleActive) return;
        foreach (var c in JinglesCommercialsService.Instance.Jingles)
        {
            var schedule = JinglesCommercialsService.Instance.GetSchedule(c.Path);
            if (schedule.ScheduleType == JingleScheduleType.EveryNMinutes)
            {
                _jingleMinuteCounters.TryGetValue(c.Path, out int cnt);
                cnt++;
                _jingleMinuteCounters[c.Path] = cnt;
                if (cnt >= schedule.ScheduleValue)
                {
                    _jingleMinuteCounters[c.Path] = 0;
                    PlayJingle(c.Path, schedule.Mode, MicDuckTarget);
                    break;
                }
            }
        }
    }

    // ─────────────────────────────────────────────
    // NUEVO — FRAGMENTO TAP + ENCODER
    // ─────────────────────────────────────────────
    private readonly TeeSampleProvider _tee;
    private readonly MixingSampleProvider _mixer;
    private readonly WaveOutEvent _monitorOut;
    private LameMP3FileWriter? _encoder;
    private Stream? _encoderTarget;
    private IcecastService? _icecast;
    private volatile bool _streaming;
    private AppSettings? _lastStreamingSettings;

    private readonly System.Threading.Timer _jingleMinuteTimer;
    private readonly Dictionary<string, int> _jingleSongCounters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _jingleMinuteCounters = new(StringComparer.OrdinalIgnoreCase);
    private Channel<byte[]>? _pcmChannel;
    private CancellationTokenSource? _encodeCts;
    private System.Threading.Tasks.Task? _encodeTask;
    private CancellationTokenSource? _reconnectCts;

    public bool IsStreaming => _streaming;

    /// <summary>
    /// Runs on the audio thread for every buffer read. A new array is made each time so consumers
    /// can keep it: 1764 floats (882 stereo frames, 20 ms) become 7056 bytes. MasterPcmAvailable
    /// handlers run synchronously here and must return quickly.
    /// </summary>
    private void SamplesTapped(float[] buffer, int offset, int count)
    {
        bool wantStream = _streaming && _pcmChannel != null;
        bool wantMaster = MasterPcmAvailable != null;
        if (count <= 0 || !(wantStream || wantMaster)) return;

        var bytes = new byte[count * 4];
        // BlockCopy works in bytes, hence offset × 4.
        System.Buffer.BlockCopy(buffer, offset * 4, bytes, 0, bytes.Length);

        // El encoder (stream MP3) y los consumidores RAW del master (WAV) reciben la misma copia de los samples.
        if (wantStream) _pcmChannel!.Writer.TryWrite(bytes);
        if (wantMaster) MasterPcmAvailable?.Invoke(bytes, bytes.Length);
    }

    private async System.Threading.Tasks.Task EncodeLoopAsync(CancellationToken ct)
    {
        // Read once per session, so a channel change takes effect only when the loop restarts.
        bool mono = AppSettingsService.Instance.Current.AudioChannels == 1;
        try
        {
            await foreach (var item in _pcmChannel!.Reader.ReadAllAsync(ct))
            {
                if (_encoder == null) break;
                byte[] data = mono ? DownmixToMono(item) : item;
                try { _encoder.Write(data, 0, data.Length); }
                catch (Exception ex)
                {
                    // El encoder LAME puede fallar al escribir — se sale limpio y se marca _streaming=false.
                    Log.Warning(ex, "Encoder: error escribiendo PCM");
                    _streaming = false;
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { try { _encoder?.Flush(); } catch { } }
    }

    /// <summary>
    /// Downmix estéreo → mono para streaming a un solo canal (ahorra ancho de banda; el monitor local
    /// sigue siendo estéreo).
    /// </summary>
    private static byte[] DownmixToMono(byte[] stereoBytes)
    {
        // Eight bytes per stereo frame: 7056 bytes give 882 frames and 3528 mono bytes, each the
        // average of left and right.
        int frames = stereoBytes.Length / 8; // 2 ch × 4 bytes
        var mono = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            float l = BitConverter.ToSingle(stereoBytes, i * 8);
            float r = BitConverter.ToSingle(stereoBytes, i * 8 + 4);
            BitConverter.TryWriteBytes(mono.AsSpan(i * 4, 4), (l + r) * 0.5f);
        }
        return mono;
    }

    private void StartEncodeLoop()
    {
        _encodeCts = new CancellationTokenSource();
        // Two chunks at most, dropping the oldest, so the tap never blocks the audio thread when
        // the encoder or the network falls behind.
        _pcmChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // The lambda is synchronous, so a dedicated long-running thread blocks on the loop until
        // it ends.
        _encodeTask = System.Threading.Tasks.Task.Factory.StartNew(
            () => EncodeLoopAsync(_encodeCts.Token).GetAwaiter().GetResult(),
            _encodeCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Empieza a codificar el master al vuelo hacia un archivo MP3 local (grabador), SIN conectar
    /// a ningún servidor Icecast. Reutiliza exactamente el mismo encodeLoop que el streaming real —
    /// la cola bounded 2 con DropOldest y el tap batch del tee protegen el hilo de audio de bloqueos.
    /// </summary>
    public void StartEncodingToFile(string filePath)
    {
        // Streaming and file encoding share the single encoder and channel, so this ends the
        // encoding of an active stream.
        StopEncoderInternal(); // por si ya había un stream/grabación anterior activo
        var format = WaveFormat.CreateIeeeFloatWaveFormat(44100, ResolveChannels());
        _encoderTarget = File.Create(filePath);
        _encoder = new LameMP3FileWriter(_encoderTarget, format, ResolveBitrateKbps());
        // As a result IsStreaming also reports true while encoding to a file.
        _streaming = true; // reutiliza el mismo flag del gate del tee
        StartEncodeLoop();
    }

    /// <summary>
    /// Mapea settings.AudioBitrate al bitrate MP3 CBR estándar más cercano (128 si no hay un valor válido).
    /// Compartido por <see cref="StartStreamingAsync"/> (el encoder del stream) y
    /// <see cref="StartEncodingToFile"/> (el grabador local).
    /// </summary>
    private static int ResolveBitrateKbps()
    {
        // Nearest standard value, with ties going to the lower one: 150 gives 160, 112 gives 96
        // and 1000 gives 320.
        int requested = AppSettingsService.Instance.Current.AudioBitrate;
        var standard = new[] { 64, 96, 128, 160, 192, 224, 256, 320 };
        if (requested <= 0) return 128;
        int best = standard[0];
        int bestDiff = Math.Abs(standard[0] - requested);
        foreach (var b in standard)
        {
            int diff = Math.Abs(b - requested);
            if (diff < bestDiff) { bestDiff = diff; best = b; }
        }
        return best;
    }

    private static int ResolveChannels()
    {
        var cfg = AppSettingsService.Instance.Current;
        // Any value other than 1 means stereo.
        return cfg.AudioChannels == 1 ? 1 : 2;
    }

    /// <summary>Conecta a Icecast y empieza a codificar el master a MP3 al vuelo. false si no se pudo conectar.</summary>
    public async System.Threading.Tasks.Task<bool> StartStreamingAsync(AppSettings settings)
    {
        StopEncoderInternal();
        _icecast?.Dispose();
        int bitrateKbps = ResolveBitrateKbps();
        var svc = new IcecastService { BitrateKbps = bitrateKbps };
        svc.StatusChanged += msg => { LastStreamError = msg; };
        svc.ErrorOccurred += msg => { LastStreamError = msg; };
        // SHOUTcast v1 y SonicPanel ignoran el mount — siempre "/".
        string mount = settings.ActiveServerType is "SonicPanel" or "SHOUTcast v1" ? "/" : settings.ActiveServerMountpoint;
        // ConnectAsync itself makes up to three attempts, one second apart.
        bool ok = await svc.ConnectAsync(settings.ActiveServerHost, settings.ActiveServerPort, mount,
            settings.ActiveServerPassword, settings.ActiveServerUser,
            serverType: settings.ActiveServerType,
            maxAttempts: 3, retryDelayMs: 1000);
        Log.Information("Icecast connect: ok={Ok} host={Host}:{Port}{Mount} user={User} type={Type} — {Status}",
            ok, settings.ActiveServerHost, settings.ActiveServerPort, settings.ActiveServerMountpoint,
            settings.ActiveServerUser, settings.ActiveServerType, LastStreamError);
        if (!ok) { var reason = LastStreamError; svc.Dispose(); LastStreamError = reason; return false; } // LastStreamError ya tiene la razón del servidor (Dispose avisa "Desconectado")
        _icecast = svc;

        var format = WaveFormat.CreateIeeeFloatWaveFormat(44100, ResolveChannels());
        var outputStream = new IcecastOutputStream(svc);
        outputStream.ConnectionLost += OnIcecastConnectionLost;
        try
        {
            _encoderTarget = outputStream;
            _encoder = new LameMP3FileWriter(_encoderTarget, format, bitrateKbps);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "No se pudo crear el encoder MP3 (LAME)");
            LastStreamError = "No se pudo iniciar el encoder MP3: " + ex.Message;
            outputStream.ConnectionLost -= OnIcecastConnectionLost;
            outputStream.Dispose();
            _encoderTarget = null; _icecast = null; svc.Dispose();
            return false;
        }

        // Set only once the encoder exists, so the tap never queues PCM without anything to
        // consume it.
        _streaming = true;
        // Kept for automatic reconnection; StopStreaming clears it.
        _lastStreamingSettings = settings;
        StartEncodeLoop();
        return true;
    }

    /// <summary>Detiene el streaming manualmente — cancela cualquier reconexión automática pendiente.</summary>
    public void StopStreaming()
    {
        // The reconnect loop is cancelled first so it cannot restart the stream after a manual
        // stop.
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        _lastStreamingSettings = null;
        StopEncoderInternal();
        _icecast?.Disconnect();
        _icecast?.Dispose();
        _icecast = null;
    }

    /// <summary>
    /// La salida a Icecast perdió la conexión tras agotar sus reintentos — se para la codificación y se
    /// reconecta en segundo plano con backoff creciente (15s/30s/60s/2min, se queda en 2min). La reconexión
    /// automática NO se activa si se detuvo manualmente — ese caso limpia <see cref="_lastStreamingSettings"/>.
    /// </summary>
    private void OnIcecastConnectionLost()
    {
        if (!_streaming) return; // ya se detuvo a mano antes de que terminara de agotarse
        // Clearing the flag stops the tap feeding the encoder. The encoder itself is torn down by
        // the next StartStreamingAsync.
        _streaming = false;
        Log.Error("Icecast: se agotaron los reintentos de envío — iniciando reconexión de sesión completa");
        _reconnectCts?.Cancel();
        _reconnectCts = new CancellationTokenSource();
        var settings = _lastStreamingSettings;
        if (settings != null) _ = AutoReconnectLoopAsync(settings, _reconnectCts.Token);
    }

    private async System.Threading.Tasks.Task AutoReconnectLoopAsync(AppSettings settings, CancellationToken ct)
    {
        // Waits 15 s, 30 s, 60 s, then 120 s before every further attempt.
        var delaysSec = new[] { 15, 30, 60, 120 };
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            int delay = delaysSec[Math.Min(attempt, delaysSec.Length - 1)];
            Log.Information("Icecast: próximo intento de reconexión en {Delay}s", delay);
            try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(delay), ct); }
            catch (OperationCanceledException) { break; }
            attempt++;
            // _streaming being true means another start, manual or to a file, already took over.
            if (ct.IsCancellationRequested || _streaming) return; // ya se reanudó la emisión por otra vía
            if (await StartStreamingAsync(settings))
            {
                Log.Information("Icecast: reconexión automática exitosa tras {Attempt} intento(s)", attempt);
                return;
            }
        }
    }

    /// <summary>
    /// Order matters: the flag goes off first so the tap stops queuing, then the loop is cancelled
    /// and given up to 1.5 s to end. The encoder is disposed before its target so LAME's last
    /// frames are still written to it.
    /// </summary>
    private void StopEncoderInternal()
    {
        _streaming = false;
        _encodeCts?.Cancel();
        _pcmChannel?.Writer.TryComplete();
        try { _encodeTask?.Wait(1500); } catch { }
        _encodeTask = null; _pcmChannel = null;
        _encodeCts?.Dispose(); _encodeCts = null;
        _encoder?.Dispose(); _encoder = null;
        _encoderTarget?.Dispose(); _encoderTarget = null;
    }

    // ─────────────────────────────────────────────
    // CLEANUP
    // ─────────────────────────────────────────────
    private bool _disposed;

    /// <summary>
    /// Safe to call more than once. It also disposes the shared MicrophoneService.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        AutoDJ.Disable();
        StopStreaming();
        _monitorOut.Stop(); _monitorOut.Dispose();
        DeckA.Dispose(); DeckB.Dispose();
        Sample0.Dispose(); Sample1.Dispose(); Sample2.Dispose(); Sample3.Dispose();
        JinglePlayer.Dispose();
        _jingleMinuteTimer.Dispose();
        _jingleDuckRampTimer?.Dispose();
        MicrophoneService.Instance.Dispose();
    }

    // ─────────────────────────────────────────────
    // NUEVO — HELPERS (one-shot sample provider wrappers)
    // ─────────────────────────────────────────────

    private sealed class MonoOneShotProvider : ISampleProvider
    {
        private readonly float[] _data;
        private int _pos;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 1);

        public MonoOneShotProvider(float[] data) => _data = data;

        /// <summary>
        /// Returning fewer samples than asked for at the end makes the mixer drop the provider.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            if (_pos >= _data.Length) return 0;
            int n = Math.Min(count, _data.Length - _pos);
            Array.Copy(_data, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }
    }

    private sealed class StereoOneShotProvider : ISampleProvider
    {
        private readonly float[] _data;
        private int _pos;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        public StereoOneShotProvider(float[] data) => _data = data;

        public int Read(float[] buffer, int offset, int count)
        {
            if (_pos >= _data.Length) return 0;
            int n = Math.Min(count, _data.Length - _pos);
            Array.Copy(_data, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }
    }
}
