/*
 * Applies eight stereo effects in a fixed series to interleaved sample pairs pulled from a wrapped
 * source, and blends each one with its own input by a per-effect wet amount. Control calls pick an
 * effect by an upper-case tag string. SetEnabled and SetDryWet set the target wet level, while
 * SetDepth and SetResonance pass straight to the matching stage object. For every sample, Read
 * moves each smoothed mix a small step toward its target, runs every stage, and crossfades the
 * stage output into the running signal before the next stage sees it. Each stage is a private
 * nested class that keeps its own delay lines, filter history and sweep phase, and every timing in
 * them is computed from the fixed 44100 rate.
 */
using System;
using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Real-time stereo effects chain.
///
/// Each effect has dry/wet and depth/resonance/feedback sliders. When an effect is
/// toggled off, its value is remembered and reapplied when toggled back on.
/// Effects are chained in order: Filter → Distort → Bitcrush → Phaser → Flanger → Delay → Echo → Reverb
/// </summary>
public sealed class EffectsChainProvider : ISampleProvider
{
    /// <summary>
    /// Every stage converts milliseconds and sweep rates to samples with this constant rather than
    /// reading WaveFormat.
    /// </summary>
    private const int SampleRate = 44100;
    /// <summary>
    /// Each sample closes this fraction of the gap to the target; going from 0 to 1, the mix
    /// reaches about 0.63 after 1000 samples and about 0.95 after 3000.
    /// </summary>
    private const float MixSmoothing = 0.001f; // ~23ms smooth dry/wet transition at 44.1kHz

    private readonly ISampleProvider _source;

    // Per-effect target wet values (0..1). These hold the remembered slider value
    // even when the effect is manually off, so toggling back on restores the last wet.
    private float _tFilter;
    private float _tDistort;
    private float _tBitcrush;
    private float _tPhaser;
    private float _tFlanger;
    private float _tDelay;
    private float _tEcho;
    private float _tReverb;

    // Per-effect smoothed mixes (0..1) — interpolated toward target per sample for
    // click-free dry/wet transitions.
    private float _mFilter;
    private float _mDistort;
    private float _mBitcrush;
    private float _mPhaser;
    private float _mFlanger;
    private float _mDelay;
    private float _mEcho;
    private float _mReverb;

    // On/Off state per effect — when off, mix is forced to 0 (dry pass-through).
    private bool _onFilter;
    private bool _onDistort;
    private bool _onBitcrush;
    private bool _onPhaser;
    private bool _onFlanger;
    private bool _onDelay;
    private bool _onEcho;
    private bool _onReverb;

    // Dry/wet slider values (0..1) — these are the remembered values restored on enable.
    private float _wFilter  = 1f;
    private float _wDistort = 1f;
    private float _wBitcrush = 1f;
    private float _wPhaser  = 1f;
    private float _wFlanger = 1f;
    private float _wDelay   = 1f;
    private float _wEcho    = 1f;
    private float _wReverb  = 1f;

    // Effect stages
    private readonly FilterStage  _filter  = new();
    private readonly DistortStage _distort = new();
    private readonly BitcrushStage _bitcrush = new();
    private readonly PhaserStage  _phaser  = new();
    private readonly FlangerStage _flanger = new();
    /// <summary>
    /// Delay and echo share one class and differ only in constructor settings: 220 ms with 0.32
    /// feedback in an 800 ms buffer, versus 460 ms with 0.50 feedback in a 1200 ms buffer.
    /// </summary>
    private readonly DelayStage   _delay   = new(220, 0.32f, 800);
    private readonly DelayStage   _echo    = new(460, 0.50f, 1200);
    private readonly ReverbStage  _reverb  = new();

    public EffectsChainProvider(ISampleProvider source) => _source = source;
    /// <summary>
    /// Output format is the source's, and Read treats the data as interleaved left/right pairs.
    /// </summary>
    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Toggle an effect on or off. When off, dry pass-through (mix = 0).</summary>
    public void SetEnabled(string tag, bool enabled)
    {
        // The local helper writes through ref, so one body updates whichever effect's fields the
        // switch picks; enabling copies the remembered slider value into the target, disabling
        // sets the target to 0, and the smoothed mix then glides there in Read.
        void Apply(string t, bool e, ref bool on, ref float target, float wet)
        {
            on = e;
            target = e ? wet : 0f;
        }

        // An unknown tag matches no case and changes nothing. Before the first call every flag is
        // false and every target is 0, so all effects start dry; because slider values default to
        // 1, enabling an effect before any SetDryWet gives it full wet.
        switch (tag)
        {
            case "FILTER":  Apply(tag, enabled, ref _onFilter,  ref _tFilter,  _wFilter);  break;
            case "DISTORT": Apply(tag, enabled, ref _onDistort, ref _tDistort, _wDistort); break;
            case "BITCRUSH":Apply(tag, enabled, ref _onBitcrush,ref _tBitcrush,_wBitcrush);break;
            case "PHASER":  Apply(tag, enabled, ref _onPhaser,  ref _tPhaser,  _wPhaser);  break;
            case "FLANGER": Apply(tag, enabled, ref _onFlanger, ref _tFlanger, _wFlanger); break;
            case "DELAY":   Apply(tag, enabled, ref _onDelay,   ref _tDelay,   _wDelay);   break;
            case "ECHO":    Apply(tag, enabled, ref _onEcho,    ref _tEcho,    _wEcho);    break;
            case "REVERB":  Apply(tag, enabled, ref _onReverb,  ref _tReverb,  _wReverb);  break;
        }
    }

    /// <summary>
    /// Set dry/wet mix for an effect (0..1).
    /// - 0.0 = 100% dry (wet disconnected, no processing)
    /// - 1.0 = 100% wet
    /// </summary>
    public void SetDryWet(string tag, float value)
    {
        // Clamping comes first, so 1.7 is stored as 1 and -0.2 as 0.
        value = Math.Clamp(value, 0f, 1f);

        switch (tag)
        {
            // The slider value is always stored, but it reaches the target only while the effect
            // is on; a value set while the effect is off waits for the next SetEnabled(tag, true).
            case "FILTER":
                _wFilter = value;
                if (_onFilter) _tFilter = value;
                break;
            case "DISTORT":
                _wDistort = value;
                if (_onDistort) _tDistort = value;
                break;
            case "BITCRUSH":
                _wBitcrush = value;
                if (_onBitcrush) _tBitcrush = value;
                break;
            case "PHASER":
                _wPhaser = value;
                if (_onPhaser) _tPhaser = value;
                break;
            case "FLANGER":
                _wFlanger = value;
                if (_onFlanger) _tFlanger = value;
                break;
            case "DELAY":
                _wDelay = value;
                if (_onDelay) _tDelay = value;
                break;
            case "ECHO":
                _wEcho = value;
                if (_onEcho) _tEcho = value;
                break;
            case "REVERB":
                _wReverb = value;
                if (_onReverb) _tReverb = value;
                break;
        }
    }

    /// <summary>Set the Depth parameter (0..1) for a specific effect.</summary>
    public void SetDepth(string tag, float value)
    {
        // Each stage clamps the value itself and maps it to its own range; unknown tags are
        // ignored.
        switch (tag)
        {
            case "FILTER":  _filter.SetDepth(value);  break;
            case "DISTORT": _distort.SetDepth(value); break;
            case "BITCRUSH":_bitcrush.SetDepth(value);break;
            case "PHASER":  _phaser.SetDepth(value);  break;
            case "FLANGER": _flanger.SetDepth(value); break;
            case "DELAY":   _delay.SetDepth(value);   break;
            case "ECHO":    _echo.SetDepth(value);    break;
            case "REVERB":  _reverb.SetDepth(value);  break;
        }
    }

    /// <summary>Set the Resonance/Feedback/Voicing parameter (0..1) for a specific effect.</summary>
    public void SetResonance(string tag, float value)
    {
        // The meaning differs per stage: filter Q, distortion bias, quantization levels, feedback
        // amount, or reverb comb feedback.
        switch (tag)
        {
            case "FILTER":  _filter.SetResonance(value);  break;
            case "DISTORT": _distort.SetResonance(value); break;
            case "BITCRUSH":_bitcrush.SetResonance(value);break;
            case "PHASER":  _phaser.SetResonance(value);  break;
            case "FLANGER": _flanger.SetResonance(value); break;
            case "DELAY":   _delay.SetResonance(value);   break;
            case "ECHO":    _echo.SetResonance(value);    break;
            case "REVERB":  _reverb.SetResonance(value);  break;
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);

        // Steps over left/right pairs; with an odd read count the last sample is left untouched.
        for (int i = 0; i + 1 < read; i += 2)
        {
            float l = buffer[offset + i];
            float r = buffer[offset + i + 1];

            // Filter
            _mFilter += MixSmoothing * (_tFilter - _mFilter);
            // Every stage runs on every sample even when its mix is 0, so delay lines fill and
            // sweep phases keep moving while the effect is dry. The blend below is a linear
            // crossfade: with l at 0.4, stage output 0.8 and mix 0.25, l becomes 0.5.
            var (fl, fr) = _filter.Process(l, r);
            l += (fl - l) * _mFilter;
            r += (fr - r) * _mFilter;

            // Distort
            _mDistort += MixSmoothing * (_tDistort - _mDistort);
            // Each stage receives the already-blended output of the stage before it, so the order
            // of these blocks is the order of the chain.
            var (dl, dr) = _distort.Process(l, r);
            l += (dl - l) * _mDistort;
            r += (dr - r) * _mDistort;

            // Bitcrush
            _mBitcrush += MixSmoothing * (_tBitcrush - _mBitcrush);
            var (bl, br) = _bitcrush.Process(l, r);
            l += (bl - l) * _mBitcrush;
            r += (br - r) * _mBitcrush;

            // Phaser
            _mPhaser += MixSmoothing * (_tPhaser - _mPhaser);
            var (pl, pr) = _phaser.Process(l, r);
            l += (pl - l) * _mPhaser;
            r += (pr - r) * _mPhaser;

            // Flanger
            _mFlanger += MixSmoothing * (_tFlanger - _mFlanger);
            var (fll, flr) = _flanger.Process(l, r);
            l += (fll - l) * _mFlanger;
            r += (flr - r) * _mFlanger;

            // Delay
            _mDelay += MixSmoothing * (_tDelay - _mDelay);
            var (dll, dlr) = _delay.Process(l, r);
            l += (dll - l) * _mDelay;
            r += (dlr - r) * _mDelay;

            // Echo
            _mEcho += MixSmoothing * (_tEcho - _mEcho);
            var (el, er) = _echo.Process(l, r);
            l += (el - l) * _mEcho;
            r += (er - r) * _mEcho;

            // Reverb
            _mReverb += MixSmoothing * (_tReverb - _mReverb);
            var (rl, rr) = _reverb.Process(l, r);
            l += (rl - l) * _mReverb;
            r += (rr - r) * _mReverb;

            // Output is clamped to ±1.5, so samples somewhat above full scale can still leave this
            // provider.
            buffer[offset + i]     = Math.Clamp(l, -1.5f, 1.5f);
            buffer[offset + i + 1] = Math.Clamp(r, -1.5f, 1.5f);
        }

        return read;
    }

    // ── Stage: Biquad filter (parametric EQ core) ──────────────────────

    private sealed class Biquad
    {
        /// <summary>
        /// Direct-form history: _x1/_x2 are the last two inputs and _y1/_y2 the last two outputs.
        /// With _b0 at 1 and the other coefficients at 0, an instance passes input unchanged until
        /// a Set method runs.
        /// </summary>
        private double _b0 = 1, _b1, _b2, _a1, _a2, _x1, _x2, _y1, _y2;
        public void SetLowpass(double freq, double q, double sr)
        {
            // Cutoff is clamped to 20 Hz .. sr/2 - 100 (21950 Hz at 44100), keeping w0 below
            // Nyquist.
            freq = Math.Clamp(freq, 20, sr / 2 - 100);
            double w0 = 2 * Math.PI * freq / sr, a = Math.Sin(w0) / (2 * q), cw = Math.Cos(w0);
            // All coefficients are divided by n = 1 + a, which makes the leading output
            // coefficient 1 and lets Process leave it out.
            double n = 1 + a;
            _b0 = (1 - cw) / 2 / n; _b1 = (1 - cw) / n; _b2 = _b0;
            _a1 = -2 * cw / n; _a2 = (1 - a) / n;
        }
        public void SetAllpass(double freq, double q, double sr)
        {
            freq = Math.Clamp(freq, 20, sr / 2 - 100);
            double w0 = 2 * Math.PI * freq / sr, a = Math.Sin(w0) / (2 * q), cw = Math.Cos(w0);
            double n = 1 + a;
            // For the allpass, the numerator mirrors the denominator, giving flat gain while the
            // phase shifts around freq.
            _b0 = (1 - a) / n; _b1 = -2 * cw / n; _b2 = (1 + a) / n;
            _a1 = -2 * cw / n; _a2 = (1 - a) / n;
        }
        public float Process(float x)
        {
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            // History shifts only after y is computed; coefficient changes keep this history, so
            // sweeps continue without resetting the filter.
            _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
            return (float)y;
        }
    }

    // ── Stage: Filter sweep (lowpass) ──────────────────────────────────

    private sealed class FilterStage
    {
        /// <summary>
        /// One filter per channel, both given identical coefficients.
        /// </summary>
        private readonly Biquad _bqL = new(), _bqR = new();
        /// <summary>
        /// The -1 sentinels force a coefficient calculation on the first sample.
        /// </summary>
        private double _lastFreq = -1, _lastQ = -1;
        private float _depth = 0.5f, _reso = 0.5f;
        // Sweep phase advances at a fixed rate regardless of buffer size
        private double _phase;

        public void SetDepth(float d) => _depth = Math.Clamp(d, 0f, 1f);
        public void SetResonance(float r) => _reso = Math.Clamp(r, 0f, 1f);

        public (float, float) Process(float l, float r)
        {
            // A per-sample step of 2π·0.25/44100 completes one sweep cycle every 4 seconds.
            _phase += 2 * Math.PI * 0.25 / SampleRate; // 0.25 Hz sweep
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;

            double sweepDepth = 1400.0 * _depth; // 0 .. ±1400 Hz
            // At depth 0.5 the cutoff swings 2000 ± 700, that is 1300..2700 Hz.
            double center = 2000, freq = center + Math.Sin(_phase) * sweepDepth;
            // The default resonance of 0.5 gives Q 4.25.
            double q = 0.5 + _reso * 7.5; // 0.5 .. 8.0
            // Coefficients are recomputed only when the cutoff has moved more than 2 Hz, or Q more
            // than 0.01, since the last calculation; most samples skip the trig work.
            if (Math.Abs(freq - _lastFreq) > 2 || Math.Abs(q - _lastQ) > 0.01)
            {
                _bqL.SetLowpass(freq, q, SampleRate);
                _bqR.SetLowpass(freq, q, SampleRate);
                _lastFreq = freq; _lastQ = q;
            }
            return (_bqL.Process(l), _bqR.Process(r));
        }
    }

    // ── Stage: Distort (soft clip with gain + asymmetric bias) ─────────

    private sealed class DistortStage
    {
        // Drive: 1..20x gain. Depth maps directly to gain.
        private float _drive = 1.0f + 0.5f * 19f;
        // Normalize to compensate for level drop at higher gain/bias
        private float _norm;
        // Bias: 0 to 0.6 asymmetric offset for even harmonics
        private float _bias = 0.5f * 0.6f;

        /// <summary>
        /// Computes the normalizer for the default drive 10.5 and bias 0.3; left at 0, Process
        /// would divide by zero.
        /// </summary>
        public DistortStage() => RecalcNorm();

        public void SetDepth(float d)
        {
            // Depth controls gain: 1 (no distortion) to 20 (heavy)
            _drive = 1.0f + Math.Clamp(d, 0f, 1f) * 19f;
            // The normalizer must follow every change to drive or bias.
            RecalcNorm();
        }

        public void SetResonance(float r)
        {
            // Resonance controls asymmetric bias: 0 (symmetric) to 0.6 (even harmonics)
            _bias = Math.Clamp(r, 0f, 1f) * 0.6f;
            RecalcNorm();
        }

        /// <summary>
        /// With drive 1 and bias 0, both terms are tanh(1) ≈ 0.762, so a full-scale input comes out
        /// at 1.
        /// </summary>
        private void RecalcNorm()
        {
            // Normalize: larger output magnitude for a full-scale input of either polarity, compensated for bias offset
            _norm = Math.Max((float)Math.Tanh((1f + _bias) * _drive) - (float)Math.Tanh(_bias * _drive),
                             (float)Math.Tanh((1f - _bias) * _drive) + (float)Math.Tanh(_bias * _drive));
        }

        public (float, float) Process(float l, float r)
        {
            // Subtracting tanh(bias·drive) makes a zero input give zero output despite the offset,
            // so silence gains no DC.
            float sl = (float)Math.Tanh((l + _bias) * _drive) - (float)Math.Tanh(_bias * _drive);
            float sr = (float)Math.Tanh((r + _bias) * _drive) - (float)Math.Tanh(_bias * _drive);
            return (sl / _norm, sr / _norm);
        }
    }

    // ── Stage: Bitcrush (sample-hold + quantization) ───────────────────

    private sealed class BitcrushStage
    {
        // Depth: sample-hold factor 1..20.
        private int _holdFactor = 10;
        
        // Resonance: quantization levels 64..4
        private int _levels = 34;

        private int _counter;
        private float _heldL, _heldR;

        public void SetDepth(float d)
        {
            // d 0.5 gives 1 + (int)9.5 = 10, so each captured value is held for 10 samples; d 0
            // gives 1, a new value on every sample.
            _holdFactor = 1 + (int)(Math.Clamp(d, 0f, 1f) * 19f);
        }

        public void SetResonance(float r)
        {
            // r 0 gives 64 steps per unit, r 1 gives 4, and the default 0.5 gives 34.
            _levels = 64 - (int)(Math.Clamp(r, 0f, 1f) * 60f);
        }

        public (float, float) Process(float l, float r)
        {
            // One counter serves both channels, so they capture on the same samples; a changed
            // hold factor takes effect at the next multiple of the new value.
            if (_counter % _holdFactor == 0)
            {
                // Rounds to the nearest 1/levels: with 4 levels, 0.3 becomes round(1.2)/4 = 0.25.
                _heldL = MathF.Round(l * _levels) / _levels;
                _heldR = MathF.Round(r * _levels) / _levels;
            }
            _counter++;
            return (_heldL, _heldR);
        }
    }

    // ── Stage: Phaser (4-stage allpass) ────────────────────────────────

    private sealed class PhaserStage
    {
        /// <summary>
        /// Four allpass sections in series per channel, all tuned to the same frequency.
        /// </summary>
        private readonly Biquad[] _stagesL = { new(), new(), new(), new() };
        private readonly Biquad[] _stagesR = { new(), new(), new(), new() };
        private double _lastFreq = -1;
        private float _depth = 0.5f, _feedback = 0.45f;
        private float _fbL, _fbR;
        private double _phase; // independent phase for phaser sweep

        public void SetDepth(float d) => _depth = Math.Clamp(d, 0f, 1f);
        /// <summary>
        /// Feedback tops out at 0.9; the default is 0.45.
        /// </summary>
        public void SetResonance(float r) => _feedback = Math.Clamp(r, 0f, 1f) * 0.9f;

        public (float, float) Process(float l, float r)
        {
            // The sweep period is about 5.6 seconds.
            _phase += 2 * Math.PI * 0.18 / SampleRate; // 0.18 Hz phaser sweep
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;

            double sweepDepth = 800.0 * _depth;
            // The default depth of 0.5 sweeps 600..1400 Hz; full depth sweeps 200..1800 Hz.
            double center = 1000, freq = center + Math.Sin(_phase) * sweepDepth;
            // All eight sections are retuned only after the frequency has moved more than 4 Hz.
            if (Math.Abs(freq - _lastFreq) > 4)
            {
                foreach (var s in _stagesL) s.SetAllpass(freq, 0.7, SampleRate);
                foreach (var s in _stagesR) s.SetAllpass(freq, 0.7, SampleRate);
                _lastFreq = freq;
            }
            // The previous sample's chain output, scaled by feedback, is added to the input.
            float inL = l + _fbL * _feedback, inR = r + _fbR * _feedback;
            foreach (var s in _stagesL) inL = s.Process(inL);
            foreach (var s in _stagesR) inR = s.Process(inR);
            _fbL = inL; _fbR = inR;
            // This is an equal mix of the dry input and the phase-shifted signal; where the two
            // are out of phase they cancel, which makes the moving notches.
            return (l * 0.5f + inL * 0.5f, r * 0.5f + inR * 0.5f);
        }
    }

    // ── Stage: Flanger (modulated short delay) ─────────────────────────

    private sealed class FlangerStage
    {
        /// <summary>
        /// One second of history per channel; the longest read here is 16 ms, about 705 samples.
        /// </summary>
        private readonly float[] _bufL = new float[SampleRate]; // 1s max
        private readonly float[] _bufR = new float[SampleRate];
        private int _pos;
        /// <summary>
        /// Defaults are a 7.75 ms sweep width and 0.45 feedback.
        /// </summary>
        private float _depthMs = 0.5f + 0.5f * 14.5f; // 0.5 .. 15 ms
        private float _feedback = 0.5f * 0.9f;
        private double _phase; // independent phase for flanger sweep

        public void SetDepth(float d) => _depthMs = 0.5f + Math.Clamp(d, 0f, 1f) * 14.5f;
        public void SetResonance(float r) => _feedback = Math.Clamp(r, 0f, 1f) * 0.9f;

        public (float, float) Process(float l, float r)
        {
            // The sweep period is 5 seconds.
            _phase += 2 * Math.PI * 0.2 / SampleRate; // 0.2 Hz flanger sweep
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;

            // The sine is mapped to 0..1, so the delay ranges from 1 ms to 1 + depthMs ms; with
            // the default width, the peak of 8.75 ms becomes 385 samples.
            float modMs = 1f + (float)(Math.Sin(_phase) * 0.5 + 0.5) * _depthMs;
            int delaySamples = Math.Max(1, (int)(modMs * SampleRate / 1000.0));
            // Adding the buffer length before the modulo keeps the index non-negative when _pos is
            // smaller than the delay.
            int readPos = (_pos - delaySamples + _bufL.Length) % _bufL.Length;
            float delayedL = _bufL[readPos], delayedR = _bufR[readPos];
            // The read happens before the write, so the delayed value predates this sample; the
            // written value includes feedback, so repeats recirculate.
            _bufL[_pos] = l + delayedL * _feedback;
            _bufR[_pos] = r + delayedR * _feedback;
            _pos = (_pos + 1) % _bufL.Length;
            return (l * 0.5f + delayedL * 0.5f, r * 0.5f + delayedR * 0.5f);
        }
    }

    // ── Stage: Delay / Echo (recirculating ring) ───────────────────────

    private sealed class DelayStage
    {
        private readonly float[] _bufL, _bufR;
        private readonly int _maxSamples;

        // Feedback amount; the Resonance slider sets it (0 .. 0.9)
        private float _feedback;
        // Delay length; the Depth slider sets it (up to the buffer length)
        private int _delaySamples;
        private int _pos;

        public DelayStage(int msDelay, float feedback, int maxMs)
        {
            // Buffer sizes are 35280 samples for the 800 ms delay and 52920 for the 1200 ms echo.
            _maxSamples = Math.Max(1, maxMs * SampleRate / 1000);
            _bufL = new float[_maxSamples];
            _bufR = new float[_maxSamples];
            _feedback = feedback;
            // The initial lengths, 9702 and 20286 samples, hold until SetDepth is first called and
            // replaces them.
            _delaySamples = Math.Clamp(msDelay * SampleRate / 1000, 1, _maxSamples);
        }

        public void SetDepth(float d)
        {
            // Maps d across the whole buffer: for the delay, d 0.5 gives 1 + (int)(0.5·35279) =
            // 17640 samples, 400 ms. At d 1 the length equals the buffer, and the read lands on
            // the slot about to be overwritten, which holds the sample from one full buffer
            // earlier.
            _delaySamples = Math.Clamp(1 + (int)(Math.Clamp(d, 0f, 1f) * (_maxSamples - 1)), 1, _maxSamples);
        }

        public void SetResonance(float r)
        {
            // Replaces the constructor's 0.32 or 0.50 with a value in 0..0.9.
            _feedback = Math.Clamp(r, 0f, 1f) * 0.9f;
        }

        public (float, float) Process(float l, float r)
        {
            int readPos = (_pos - _delaySamples + _maxSamples) % _maxSamples;
            float delayedL = _bufL[readPos], delayedR = _bufR[readPos];
            _bufL[_pos] = l + delayedL * _feedback;
            _bufR[_pos] = r + delayedR * _feedback;
            _pos = (_pos + 1) % _maxSamples;
            // The stage itself keeps 60% dry, so even a wet mix of 1 in Read still passes the
            // input.
            return (l * 0.6f + delayedL * 0.4f, r * 0.6f + delayedR * 0.4f);
        }
    }

    // ── Stage: Reverb (Schroeder / Moorer algorithmic reverb) ──────────

    private sealed class ReverbStage
    {
        private readonly CombFilter[] _combsL, _combsR;
        private readonly AllpassDelay _apL1, _apL2, _apR1, _apR2;

        public ReverbStage()
        {
            // Comb lengths are in milliseconds; the right channel adds 1 ms to each, so the two
            // tails differ.
            int[] combDelays = { 29, 37, 41, 43 };
            _combsL = new CombFilter[combDelays.Length];
            _combsR = new CombFilter[combDelays.Length];
            for (int i = 0; i < combDelays.Length; i++)
            {
                // Every comb starts at 0.77 feedback with a 90 ms buffer (3969 samples). That is
                // large enough that the 1.6 size factor never hits the cap: 44 ms is 1940 samples,
                // and times 1.6 is 3104.
                _combsL[i] = new CombFilter(combDelays[i], 0.77f, 90);
                _combsR[i] = new CombFilter(combDelays[i] + 1, 0.77f, 90);
            }
            // Series allpass lengths are 5 and 2 ms on the left and 6 and 3 ms on the right.
            _apL1 = new AllpassDelay(5, 0.5f);
            _apL2 = new AllpassDelay(2, 0.5f);
            _apR1 = new AllpassDelay(6, 0.5f);
            _apR2 = new AllpassDelay(3, 0.5f);
        }

        public void SetDepth(float d)
        {
            // Depth maps to comb delay size factor: 0.6x to 1.6x range.
            float factor = 0.6f + Math.Clamp(d, 0f, 1f) * 1.0f;
            foreach (var c in _combsL) c.SetSizeFactor(factor);
            foreach (var c in _combsR) c.SetSizeFactor(factor);
        }

        public void SetResonance(float r)
        {
            // Resonance replaces feedback parameter: 0.4 (low/dull) to 0.95 (max tail)
            float fb = 0.4f + Math.Clamp(r, 0f, 1f) * 0.55f;
            foreach (var c in _combsL) c.SetFeedback(fb);
            foreach (var c in _combsR) c.SetFeedback(fb);
        }

        public (float, float) Process(float l, float r)
        {
            float cl = 0f, cr = 0f;
            // The combs run in parallel on the same input, and their summed outputs are divided by
            // their count.
            foreach (var c in _combsL) cl += c.Process(l);
            foreach (var c in _combsR) cr += c.Process(r);
            cl /= _combsL.Length; cr /= _combsR.Length;
            // The averaged comb signal then passes through two allpass sections in series.
            cl = _apL2.Process(_apL1.Process(cl));
            cr = _apR2.Process(_apR1.Process(cr));
            // The output adds 70% reverb to 60% dry, so at full wet the dry signal stays in the
            // result.
            return (l * 0.6f + cl * 0.7f, r * 0.6f + cr * 0.7f);
        }

        private sealed class CombFilter
        {
            private readonly float[] _buf;
            private readonly int _baseLen;
            private readonly int _maxLen;
            private float _feedback;
            
            /// <summary>
            /// The buffer keeps its maximum size; SetSizeFactor changes only how far back the read
            /// reaches, so resizing allocates nothing.
            /// </summary>
            private int _activeLen;
            private int _pos;

            public CombFilter(int delayMs, float feedback, int maxMs)
            {
                _maxLen = Math.Max(1, maxMs * SampleRate / 1000);
                _buf = new float[_maxLen];
                _feedback = feedback;
                _baseLen = Math.Clamp(delayMs * SampleRate / 1000, 1, _maxLen);
                _activeLen = _baseLen;
            }

            public void SetSizeFactor(float factor)
            {
                // Scaling starts from the constructor length, not the current one, so repeated
                // calls don't compound: 29 ms (1278 samples) at factor 0.6 gives 766.
                _activeLen = Math.Clamp((int)(_baseLen * factor), 1, _maxLen);
            }

            public void SetFeedback(float fb)
            {
                _feedback = fb;
            }

            public float Process(float x)
            {
                int readPos = (_pos - _activeLen + _maxLen) % _maxLen;
                float delayed = _buf[readPos];
                _buf[_pos] = x + delayed * _feedback;
                _pos = (_pos + 1) % _maxLen;
                // Only the delayed signal is returned; the current input shows up in the output
                // after one full loop.
                return delayed;
            }
        }

        private sealed class AllpassDelay
        {
            private readonly float[] _buf;
            private readonly float _g;
            private int _pos;

            public AllpassDelay(int delayMs, float g)
            {
                // The buffer length is the delay: 5 ms is 220 samples and 2 ms is 88.
                _buf = new float[Math.Max(1, delayMs * SampleRate / 1000)];
                _g = g;
            }

            public float Process(float x)
            {
                // Reads the slot written one buffer length ago, then overwrites it with the input
                // plus g times that delayed value.
                float delayed = _buf[_pos];
                float y = -_g * x + delayed;
                _buf[_pos] = x + delayed * _g;
                _pos = (_pos + 1) % _buf.Length;
                return y;
            }
        }
    }
}
