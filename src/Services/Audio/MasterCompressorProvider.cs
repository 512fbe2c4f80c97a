using System;
using NAudio.Wave;

namespace StreamBoss.Services.Audio;

/// <summary>
/// General-purpose compressor.
/// Threshold: 0.25 (≈-12 dB).
/// Ratio: 4:1.
/// Attack: 0.3 per-sample coefficient (fast peak clamping).
/// Release: 0.02 per-sample coefficient.
/// Makeup: 2.2x (≈ +6.8 dB) to compensate gain reduction.
/// </summary>
public sealed class MasterCompressorProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    private const float ThresholdLin = 0.25f;      // ~-12 dB
    private const float Ratio = 4.0f;              // 4:1 compression
    private const float AttackCoeff = 0.30f;       // Extremely fast clamping attack
    private const float ReleaseCoeff = 0.02f;      // Smooth release
    private const float MakeupGain = 2.2f;         // ≈ +6.8 dB makeup to match volume
    private float _envGain = 1.0f;

    public MasterCompressorProvider(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // Steps over interleaved stereo pairs; a trailing odd sample is passed through unscaled.
        for (int i = 0; i + 1 < read; i += 2)
        {
            float l = buffer[offset + i];
            float r = buffer[offset + i + 1];

            float peak = Math.Max(Math.Abs(l), Math.Abs(r));
            float gain = 1.0f;

            if (peak > ThresholdLin)
            {
                // Ratio 4:1 downward compression logic
                double dbOver = 20.0 * Math.Log10(peak / ThresholdLin);
                double dbReduced = dbOver / Ratio;
                // The output peak becomes ThresholdLin * (peak / ThresholdLin)^(1 / Ratio). For
                // example, peak 1.0 is 12 dB over, is kept 3 dB over, and so comes out at about
                // 0.354 with a gain of about 0.354.
                gain = (float)(ThresholdLin * Math.Pow(10.0, dbReduced / 20.0) / peak);
            }

            // Falling gain uses the fast attack coefficient and rising gain the slow release.
            float coeff = gain < _envGain ? AttackCoeff : ReleaseCoeff;
            _envGain += coeff * (gain - _envGain);

            // Makeup is applied without clamping, so samples above 1.0 can leave here.
            float finalGain = _envGain * MakeupGain;

            buffer[offset + i] = l * finalGain;
            buffer[offset + i + 1] = r * finalGain;
        }
        return read;
    }
}
