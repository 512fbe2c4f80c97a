using NAudio.Dsp;
using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Captura el micrófono en tiempo real y le aplica un preset de
/// <b>VoicePreset</b> (RadioVoice, Podcast, Deep, Telephone...) antes de
/// mezclarlo con la música.
///
/// Si el micrófono está desconectado, el preset se guarda pero no afecta
/// el audio (<see cref="Output"/> emite silencio).
/// Uso:
///  1. Conectar el micrófono (<see cref="Activate"/>) y, opcionalmente,
///     aplicar un preset (<see cref="ApplyPreset"/>).
///  2. El mezclador cablea <see cref="Output"/> una sola vez; la conmutación
///     entre captura y silencio se hace dentro del proveedor.
/// </summary>
public sealed class MicrophoneService : IDisposable
{
    /// <summary>
    /// The single shared instance. The constructor is private, so every caller uses this one
    /// capture path and the same Output that is wired into the mixer.
    /// </summary>
    public static readonly MicrophoneService Instance = new();

    private WaveInEvent? _waveIn;
    private BufferedWaveProvider? _rawBuffer;
    private ISampleProvider? _monoSource;
    private bool _disposed;
    /// <summary>
    /// Remembered so that an unrequested stop reopens the same device during automatic recovery.
    /// </summary>
    private int _lastDeviceIndex;
    /// <summary>
    /// Non-null only while an automatic recovery may be pending. Activate and Deactivate cancel it.
    /// </summary>
    private CancellationTokenSource? _recoveryCts;

    /// <summary>
    /// Proveedor persistente que conmuta entre captura real (con cadena de EQ/preset)
    /// y silencio cuando el micro está apagado. Así el grafo del mezclador puede
    /// cablear el mismo <see cref="Output"/> aunque el micrófono se active o
    /// desactive en caliente — sin necesidad de reconstruir nada.
    /// </summary>
    private readonly SwitchableProvider _provider;

    /// <summary>Generación actual del preset de EQ. Recalcular al cambiar de preset.</summary>
    private volatile FilterChain? _chain;

    public VoicePreset Preset { get; private set; } = VoicePreset.Normal;
    public bool IsActive { get; private set; }

    /// <summary>Ganancia lineal de la voz (0.0 – 3.0+). El UI la expresa en
    /// porcentaje de 0 a 100 (ver <see cref="VolumePercentToGain"/>); 50 → ~1.4.</summary>
    public float Gain { get; set; } = 1.0f;

    /// <summary>Umbral de la compuerta de ruido (0.0 – 1.0). Señales con amplitud
    /// por debajo se atenúan con una curva suave; muy bajo = más sensible.</summary>
    public float GateThreshold { get; set; } = 0.01f;

    /// <summary>Nivel máximo del micrófono tras los filtros (0.0 – 1.0).</summary>
    public event Action<float>? PeakAvailable;

    /// <summary>Estado de captura del micrófono: true = captura iniciada con éxito,
    /// false = detenida/desconectada. La UI debe suscribirse para reflejar el estado.</summary>
    public event Action<bool>? ActiveChanged;

    /// <summary>Audio del micrófono tras el preset y la ganancia (float estéreo en bytes).</summary>
    public event Action<byte[], int>? PcmAvailable;

    /// <summary>
    /// Proveedor mixable del micrófono con cadena de filtros aplicada
    /// (gate → ganancia → preset → soft-clip). Mientras el micro está apagado,
    /// emite silencio para poder cablearlo siempre sin click.
    /// </summary>
    public ISampleProvider Output => _provider;

    /// <summary>
    /// The chain is built before the provider exists, so the first Read already finds a non-null
    /// chain.
    /// </summary>
    private MicrophoneService()
    {
        _chain = BuildChain(VoicePreset.Normal);
        _provider = new SwitchableProvider(this);
    }

    public bool Activate(int deviceIndex = 0)
    {
        // Una activación manual cancela cualquier reconexión automática pendiente.
        _recoveryCts?.Cancel();
        _recoveryCts = null;
        // ActivateCore does not cancel recovery itself. This lets the recovery loop call it
        // without cancelling its own token.
        return ActivateCore(deviceIndex);
    }

    private bool ActivateCore(int deviceIndex)
    {
        try
        {
            // Tears down any previous capture first, so reactivating switches device without
            // leaving the old one open. When nothing was active, this raises no ActiveChanged.
            DeactivateCore();
            _lastDeviceIndex = deviceIndex;
            // At 44.1 kHz mono 16-bit, 30 ms buffers come to about 1323 samples (2646 bytes) per
            // DataAvailable callback.
            _waveIn = new WaveInEvent
            {
                DeviceNumber = deviceIndex,
                WaveFormat = new WaveFormat(44100, 1), // mono 16 bits
                BufferMilliseconds = 30
            };

            // 44100 * 4 = 176400 bytes, which is 2 s at 88200 bytes per second of mono 16-bit. If
            // the render side stops pulling, the overflow is dropped instead of AddSamples
            // throwing.
            _rawBuffer = new BufferedWaveProvider(_waveIn.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferLength = 44100 * 4 // 2s de buffer
            };

            // Converts to mono float at 44.1 kHz, the same rate as Output, so each captured sample
            // becomes exactly one stereo frame in Read.
            _monoSource = _rawBuffer.ToSampleProvider();

            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.RecordingStopped += OnRecordingStopped;
            _waveIn.StartRecording();

            // IsActive is set only after StartRecording succeeds. A throw leaves it false, and
            // Read keeps emitting silence.
            IsActive = true;
            ActiveChanged?.Invoke(true);
            return true;
        }
        catch
        {
            // El dispositivo puede estar en uso o sin audio. Reflejamos el estado real.
            IsActive = false;
            // Only the capture device is released here. The caller learns of the failure from the
            // false return.
            _waveIn?.Dispose();
            _waveIn = null;
            return false;
        }
    }

    public void Deactivate()
    {
        _recoveryCts?.Cancel();
        _recoveryCts = null;
        DeactivateCore();
    }

    private void DeactivateCore()
    {
        var wasActive = IsActive;
        IsActive = false;

        // Unhooked before StopRecording so that a requested stop never reaches OnRecordingStopped
        // and never starts an automatic recovery.
        if (_waveIn != null)
            _waveIn.RecordingStopped -= OnRecordingStopped;

        // Errors from stopping a device that is already lost are swallowed, so teardown always
        // completes.
        try { _waveIn?.StopRecording(); } catch { }
        _waveIn?.Dispose();
        _waveIn = null;
        _rawBuffer = null;
        _monoSource = null;

        // El paso a silencio queda a cargo de SwitchableProvider;
        // aquí solo informamos del cambio de estado.
        if (wasActive)
            ActiveChanged?.Invoke(false);
    }

    /// <summary>
    /// Callback que recibe los datos del micrófono (ya al ritmo de captura) y los escribe en el buffer.
    /// La ganancia/gate/preset se aplican más tarde, en <see cref="SwitchableProvider.Read"/>.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Data that arrives after deactivation is discarded.
        if (!IsActive) return;
        _rawBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
    }

    /// <summary>Evento disparado cuando el dispositivo de captura se detiene de forma no solicitada
    /// (p.ej. micrófono desconectado). Inicia la reconexión automática.</summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Requested stops are already unhooked. This also ignores a stop that arrives after
        // IsActive was cleared.
        if (!IsActive) return;
        if (e.Exception != null)
            Serilog.Log.Warning(e.Exception, "MicrophoneService: la captura del micrófono se detuvo inesperadamente");
        else
            Serilog.Log.Warning("MicrophoneService: la captura del micrófono se detuvo inesperadamente (sin excepción reportada)");

        // Clearing IsActive here switches Output to silence at the next Read, before any
        // reconnection attempt.
        IsActive = false;
        ActiveChanged?.Invoke(false);

        // Lanzar una reconexión automática (backoff 1s/2s/5s).
        _recoveryCts = new CancellationTokenSource();
        // Fire-and-forget. Its only failure handling is the three-attempt loop and its logging.
        _ = AutoRecoverAsync(_lastDeviceIndex, _recoveryCts.Token);
    }

    /// <summary>Reconexión automática del micrófono tras detención no solicitada.
    /// 3 intentos con backoff 1s/2s/5s. Mientras tanto <see cref="Output"/> emite
    /// silencio y vuelve a la captura al recuperarse.</summary>
    private async Task AutoRecoverAsync(int deviceIndex, CancellationToken ct)
    {
        // Each delay is waited before its attempt, so attempts happen 1 s, 3 s and 8 s after the
        // stop.
        int[] delaysSec = { 1, 2, 5 };
        for (int attempt = 0; attempt < delaysSec.Length; attempt++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(delaysSec[attempt]), ct); }
            catch (OperationCanceledException) { return; }
            // Cancellation can land just as the delay completes. Checking again lets a manual
            // Activate or Deactivate win over the retry.
            if (ct.IsCancellationRequested) return;

            Serilog.Log.Information("MicrophoneService: intento de reconexión automática {Attempt}/{Max}",
                attempt + 1, delaysSec.Length);
            // ActivateCore calls DeactivateCore, which finds IsActive false and raises no second
            // ActiveChanged(false). Success raises ActiveChanged(true).
            if (ActivateCore(deviceIndex))
            {
                Serilog.Log.Information("MicrophoneService: micrófono recuperado automáticamente");
                return;
            }
        }

        Serilog.Log.Warning("MicrophoneService: no se pudo recuperar el micrófono automáticamente tras {Max} intentos — requiere reactivación manual",
            delaysSec.Length);
    }

    // ── Presets de voz real ──────────────────────────────────────────────────
    public void ApplyPreset(VoicePreset preset)
    {
        // The new chain starts with zeroed filter state. The render thread picks it up at its next
        // block, because Read snapshots _chain once per block.
        Preset = preset;
        _chain = BuildChain(preset);
    }

    /// <summary>Construye una cadena de filtros EQ específica para cada preset de voz.</summary>
    private static FilterChain BuildChain(VoicePreset preset)
    {
        // Every filter is designed for 44100 Hz to match the capture rate; changing the capture
        // rate means changing every coefficient here. Any preset not listed, Normal included,
        // falls to the default arm.
        return preset switch
        {
            // 📻 RadioVoice — Voz de locutor clásica de radio FM
            // HP@120 → talla graves, LowShelf@200 → corta retumbos,
            // PeakingEQ@1200 +2dB → inteligibilidad, PeakingEQ@3500 +6dB → presencia de locutor,
            // PeakingEQ@6500 -4dB → talla sibilancias, HighShelf@10k +2dB → brillo aire
            VoicePreset.RadioVoice => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 120f, 0.9f),
                BiQuadFilter.LowShelf(44100, 200f, 0.7f, -2f),
                BiQuadFilter.PeakingEQ(44100, 1200f, 0.8f, 2f),
                BiQuadFilter.PeakingEQ(44100, 3500f, 0.9f, 6f),
                BiQuadFilter.PeakingEQ(44100, 6500f, 0.8f, -4f),
                BiQuadFilter.HighShelf(44100, 10000f, 0.7f, 2f)
            ),

            // 🔊 Deep — Voz grave, locutor de emisora AM
            // LowShelf@180 +5dB → mucho cuerpo, PeakingEQ@300 +4dB → calidez,
            // PeakingEQ@3000 -3dB → menos nasalidad, HighShelf@8k -4dB → menos aire
            VoicePreset.DeepVoice => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 60f, 0.7f),
                BiQuadFilter.LowShelf(44100, 180f, 0.8f, 5f),
                BiQuadFilter.PeakingEQ(44100, 300f, 0.9f, 4f),
                BiQuadFilter.PeakingEQ(44100, 800f, 0.7f, 2f),
                BiQuadFilter.PeakingEQ(44100, 3000f, 0.8f, -3f),
                BiQuadFilter.HighShelf(44100, 8000f, 0.7f, -4f)
            ),

            // 🎤 Studio — Neutro calibrado, cero color artificial, máxima transparencia
            VoicePreset.Studio => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 80f, 0.7f),
                BiQuadFilter.PeakingEQ(44100, 250f, 0.7f, -1f),
                BiQuadFilter.PeakingEQ(44100, 2000f, 0.8f, 1f),
                BiQuadFilter.PeakingEQ(44100, 5000f, 0.7f, 2f),
                BiQuadFilter.HighShelf(44100, 12000f, 0.7f, 2f)
            ),

            // 📡 Broadcast — Optimizado para emisión con códecs MP3/AAC
            // HP@130 elimina el sub-bajo que el códec desperdiciaría
            // Refuerzos selectivos de 2.5k y 5k evitan el sonido "muddy" del low-bitrate
            VoicePreset.Broadcast => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 130f, 1.0f),
                BiQuadFilter.LowShelf(44100, 200f, 0.7f, -3f),
                BiQuadFilter.PeakingEQ(44100, 900f, 0.9f, 3f),    // body limpio, sin barro
                BiQuadFilter.PeakingEQ(44100, 2500f, 0.9f, 5f),   // claridad para MP3/AAC
                BiQuadFilter.PeakingEQ(44100, 5000f, 0.8f, 3f),   // definición de sílabas
                BiQuadFilter.PeakingEQ(44100, 7000f, 0.8f, -4f),  // control de sibilancia
                BiQuadFilter.HighShelf(44100, 12000f, 0.7f, 1f)   // brillo pero sobrio
            ),

            // 🎙️ Podcast — Claridad y presencia para voz hablada
            // Perfil equilibrado para transmisión 24/7
            VoicePreset.Podcast => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 100f, 0.8f),
                BiQuadFilter.LowShelf(44100, 160f, 0.7f, 3f),
                BiQuadFilter.PeakingEQ(44100, 400f, 0.8f, 2f),
                BiQuadFilter.PeakingEQ(44100, 2000f, 0.7f, 3f),
                BiQuadFilter.PeakingEQ(44100, 6000f, 0.8f, -2f),
                BiQuadFilter.HighShelf(44100, 10000f, 0.7f, 1f)
            ),

            // 📞 Telephone — Banda telefónica 300Hz-3.4kHz
            VoicePreset.Telephone => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 300f, 1.2f),
                BiQuadFilter.LowPassFilter(44100, 3400f, 1.0f),
                BiQuadFilter.PeakingEQ(44100, 1000f, 0.9f, 6f),
                BiQuadFilter.PeakingEQ(44100, 2000f, 0.9f, 4f)
            ),

            // 🎵 VintageRadio — Carácter de radio antigua con banda limitada
            VoicePreset.VintageRadio => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 200f, 1.0f),
                BiQuadFilter.LowPassFilter(44100, 5000f, 0.8f),
                BiQuadFilter.PeakingEQ(44100, 1500f, 1.0f, 8f),
                BiQuadFilter.PeakingEQ(44100, 3000f, 0.9f, 5f),
                BiQuadFilter.HighShelf(44100, 4000f, 0.7f, -6f)
            ),

            // Normal — Solo HP@80 muy suave
            _ => new FilterChain(
                BiQuadFilter.HighPassFilter(44100, 80f, 0.7f)
            )
        };
    }

    public void Dispose()
    {
        // Repeated calls are no-ops. Deactivate also cancels any pending recovery.
        if (_disposed) return;
        _disposed = true;
        Deactivate();
    }

    // ── Utilidades ───────────────────────────────────────────────────────────
    /// <summary>Mapea el porcentaje de ganancia de voz (UI · 0–100) a ganancia lineal
    /// en una escala de −12 dB a +18 dB: 0% = −12 dB (×0.25), 40% = 0 dB (sin cambio),
    /// 100% = +18 dB (≈×8).</summary>
    public static float VolumePercentToGain(int percent)
    {
        // Linear in dB across a 30 dB span, after clamping to 0–100. Example: 50% → −12 + 15 = 3
        // dB → 10^(3/20) ≈ 1.41. 0% gives ≈ 0.251, and 100% gives ≈ 7.94.
        double db = (-12.0) + (Math.Clamp(percent, 0, 100) / 100.0d) * 30.0d;
        return (float)Math.Pow(10d, db / 20.0d);
    }

    public static string[] GetDevices()
    {
        // Each array position equals its WaveIn device number. ResolvePreferredDeviceIndex and
        // Activate rely on this.
        int devices = WaveInEvent.DeviceCount;
        var result = new string[devices];
        for (int i = 0; i < devices; i++)
            result[i] = WaveInEvent.GetCapabilities(i).ProductName;
        return result;
    }

    /// <summary>
    /// Índice en <see cref="WaveIn"/> del micro configurado en
    /// <c>AppSettingsService.Current.MicrophoneDevice</c>. Si está vacío o no
    /// se encuentra, devuelve 0 (primer dispositivo de WaveIn).
    /// </summary>
    public static int ResolvePreferredDeviceIndex()
    {
        var saved = AppSettingsService.Instance.Current.MicrophoneDevice;
        if (string.IsNullOrWhiteSpace(saved)) return 0;

        var names = GetDevices();
        // Exact, case-sensitive match on the product name. With duplicate names, the first device
        // wins.
        int idx = Array.IndexOf(names, saved);
        return idx >= 0 ? idx : 0;
    }

    // ── Cadena de filtros ────────────────────────────────────────────────────
    /// <summary>
    /// Cadena de filtros BiQuad que se aplica por muestra en el audio del micrófono.
    /// Los filtros <em>no</em> son seguros para invocación concurrente desde un mismo
    /// <c>BiQuadFilter</c> (mantienen estado interno), pero cada <c>FilterChain</c> se
    /// crea una sola vez (en <see cref="BuildChain"/> para ese preset) y el hilo de
    /// render es el único que la muta. Por eso no hace falta lock: simplemente se
    /// sustituye la referencia o se reusa la misma instancia hasta el próximo
    /// <see cref="ApplyPreset"/>.
    /// </summary>
    private sealed class FilterChain
    {
        /// <summary>
        /// Applied in array order. Each filter keeps its own state from one sample to the next.
        /// </summary>
        private readonly BiQuadFilter[] _filters;
        public FilterChain(params BiQuadFilter[] filters) => _filters = filters;
        public float Process(float s)
        {
            for (int i = 0; i < _filters.Length; i++)
                s = _filters[i].Transform(s);
            return s;
        }
    }

    /// <summary>
    /// Proveedor mixable que conmuta en caliente entre captura real (con la cadena
    /// de filtros activa: gate → ganancia → preset → soft-clip) y silencio
    /// cuando el micro está apagado. Lo emite la propiedad <see cref="Output"/>;
    /// el grafo del mezclador lo cablea UNA sola vez aunque el micrófono se
    /// active o desactive en directo, sin clicks ni reconstruir nada.
    /// </summary>
    private sealed class SwitchableProvider : ISampleProvider
    {
        private readonly MicrophoneService _owner;
        /// <summary>
        /// Only ever grows, and is reused across blocks to avoid an allocation per Read.
        /// </summary>
        private float[] _monoScratch = Array.Empty<float>();

        public SwitchableProvider(MicrophoneService owner) => _owner = owner;

        /// <summary>Coeficientes por muestra de la compuerta: attack rápido / release lento.
        /// attack=0.0045 (apertura en ~5 ms a 44.1 kHz); release=0.00019
        /// (cierre suave en ~120 ms). La asimetría reproduce el comportamiento de un
        /// noise-gate profesional sin requerir un estado adicional.</summary>
        private const float GateAttackCoeff = 0.0045f;
        /// <summary>
        /// The time constant is the reciprocal of the coefficient: 1/0.0045 ≈ 222 samples ≈ 5 ms,
        /// and 1/0.00019 ≈ 5263 samples ≈ 119 ms at 44.1 kHz.
        /// </summary>
        private const float GateReleaseCoeff = 0.00019f;

        /// <summary>
        /// Same 44.1 kHz as the capture, so no resampling happens here. Only the channel count and
        /// sample type differ.
        /// </summary>
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        /// <summary>Envolvente de la compuerta, integrada entre llamadas
        /// para que el release sea continuo y no salte por bloque.</summary>
        private float _gateEnv = 1f;

        /// <summary>
        /// Always returns count, so the consumer never sees this stream end, even while the
        /// microphone is off. count is in floats, stereo interleaved.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            // Limpiar siempre el buffer antes de escribir.
            Array.Clear(buffer, offset, count);

            // Read once into a local, because DeactivateCore may null the field from another
            // thread during this block.
            var mic = _owner._monoSource;
            if (!_owner.IsActive || mic == null)
            {
                // Micrófono apagado → emitimos silencio para el mixer.
                return count;
            }

            // Example: count 1024 floats → 512 mono samples → 512 stereo frames.
            int monoSamples = count / 2;
            if (_monoScratch.Length < monoSamples)
                _monoScratch = new float[monoSamples];
            float[] scratch = _monoScratch;

            mic.Read(scratch, 0, monoSamples);

            // Snapshot de los valores actuales para evitar lecturas repetidas en cada sample
            float gateThr = _owner.GateThreshold;
            float gain = _owner.Gain;
            var chain = _owner._chain;

            // Peak tracking is skipped entirely when nobody is subscribed.
            bool captureMeter = _owner.PeakAvailable != null;
            float localPeak = 0f;

            for (int i = 0; i < monoSamples; i++)
            {
                // The gate runs before Gain, so it compares raw mic amplitude and moving the fader
                // does not shift the threshold.
                float s = scratch[i];

                // Compuerta de ruido suave:
                //   - amplitud por debajo del umbral → atenuación cuadrática con
                //     release lento, la cola de ruido desaparece sin cortes bruscos.
                //   - amplitud por encima del umbral → attack rápido reabre la compuerta.
                float rmsNorm = gateThr > 0f ? Math.Abs(s) / gateThr : 1f;
                // Example: threshold 0.01 and |s| 0.005 → ratio 0.5 → target 0.25. A threshold of
                // zero or below keeps the gate fully open.
                float targetMul = rmsNorm >= 1f ? 1f : (rmsNorm * rmsNorm); // curva cuadrática suave
                // One-pole smoothing toward the target. The envelope starts at 1, so the gate
                // begins open.
                _gateEnv += (targetMul - _gateEnv) * (targetMul > _gateEnv ? GateAttackCoeff : GateReleaseCoeff);
                s *= _gateEnv;

                // Gain del fader
                s *= gain;

                // Cadena de filtros para la voz (EQ por preset)
                s = chain!.Process(s);

                // Soft clipper simétrico
                s = SoftClip(s);

                if (captureMeter)
                {
                    // Measured after soft clipping, so the reported peak never exceeds 0.667.
                    float abs = Math.Abs(s);
                    if (abs > localPeak) localPeak = abs;
                }

                // Duplicado al buffer interleaved ya suministrado por el mixer
                buffer[offset + i * 2]     = s;
                buffer[offset + i * 2 + 1] = s;
            }

            // Raised once per block, on the render thread.
            if (captureMeter && monoSamples > 0)
                _owner.PeakAvailable?.Invoke(localPeak);

            // Emitir el PCM ya procesado (float estéreo) para el grabador
            if (_owner.PcmAvailable != null && monoSamples > 0)
            {
                // A new array per block, so subscribers may keep it. Size is count floats × 4
                // bytes, e.g. 1024 → 4096.
                byte[] bytesCopy = new byte[count * 4];
                Buffer.BlockCopy(buffer, offset * 4, bytesCopy, 0, bytesCopy.Length);
                _owner.PcmAvailable(bytesCopy, bytesCopy.Length);
            }

            return count;
        }

        /// <summary>
        /// Soft clipper: comprime suavemente dentro de [-1, 1] con la curva
        /// <c>x − x·|x|·0.333</c> (en x=1 da 0.667) y satura a ±0.667 fuera de ese rango.
        /// </summary>
        private static float SoftClip(float x)
        {
            // Clamping before the curve keeps the output within ±0.667. Example: 0.5 → 0.5 − 0.25
            // × 0.333 ≈ 0.417.
            if (x > 1f)  x =  1f;
            if (x < -1f) x = -1f;
            return x - x * Math.Abs(x) * 0.333f;
        }
    }
}
