using System;
using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Peak limiter / compressor.
/// Prevents clipping by keeping the output within ±1.0 even when the
/// signal has been amplified upstream.
///
/// Threshold: 0.891 (≈ -1 dBFS).
/// Attack: 0.63 per-sample coefficient (fast peak clamping).
/// Release: 0.05 per-sample coefficient (smooth recovery).
/// </summary>
public sealed class MasterLimiterProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    private const float ThresholdLin = 0.891f; // ≈ -1.0 dBFS
    private const float AttackCoeff = 0.63f;   // Fast attack to prevent peak clipping
    private const float ReleaseCoeff = 0.05f;  // Smooth release
    private float _envGain = 1.0f;

    public MasterLimiterProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>
    /// Current smoothed gain multiplier; 1.0 means no limiting.
    /// </summary>
    public float LastGainReduction => _envGain;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // Same interleaved stereo pairing; a trailing odd sample is left as read.
        for (int i = 0; i + 1 < read; i += 2)
        {
            float l = buffer[offset + i];
            float r = buffer[offset + i + 1];

            float peak = Math.Max(Math.Abs(l), Math.Abs(r));
            // The target gain brings the louder channel down to the threshold; for example, peak
            // 1.2 gives about 0.743.
            float gain = peak > ThresholdLin ? ThresholdLin / peak : 1.0f;

            float coeff = gain < _envGain ? AttackCoeff : ReleaseCoeff;
            _envGain += coeff * (gain - _envGain);

            // The envelope lags behind the target during attack, so the clamp catches samples
            // still above 1.0.
            buffer[offset + i] = Math.Clamp(l * _envGain, -1.0f, 1.0f);
            buffer[offset + i + 1] = Math.Clamp(r * _envGain, -1.0f, 1.0f);
        }
        return read;
    }
}
