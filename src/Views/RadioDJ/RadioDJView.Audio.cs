/*
 * Synthesizes drum and effect one-shots in code and hands them, as interleaved stereo float
 * buffers, to the shared radio engine. It also drives the two-deck player screen: play, pause,
 * stop and seek, per-deck volume and pitch, key lock and master-deck selection. Four sample pads
 * load user files into the engine's sample slots and show playback with bold text, which a stopped
 * handler registered once per pad resets. Waveforms are reduced to 200 peaks off the UI thread,
 * cached per deck and redrawn on resize. In the deck helpers any deck string other than "A" means
 * deck B, and their play, pause and stop paths call ApplyDeckVolumes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NAudio.Wave;
using StreamBoss.Services;

namespace StreamBoss.Views.RadioDJ
{
    // ── RadioDJView — Audio ───────────────────────────────────────────────────
    // Drum samples, player logic, waveform and the AutoDJ browser panel.
    // Split from RadioDJView.xaml.cs — same partial class, same namespace.
    public partial class RadioDJView
    {
        // ── Drum sample generators ───────────────────────────────────────
        private static float[] MakeDrum(string type)
        {
            // Each call creates a new Random and draws a new variation of the sound, so two hits
            // of the same pad never repeat exactly; every case returns interleaved L,R samples at
            // 44.1 kHz, and an unknown type falls through to the kick.
            const double SampleRate = 44100.0;
            const double TwoPi      = 2.0 * Math.PI;

            switch (type)
            {
                case "Kick":
                {
                    var rnd      = new Random();
                    // Start and end pitch and the decay get random spread, e.g. f0 is 158 Hz
                    // scaled by a factor in [0.95, 1.05), so 150.1 to 165.9 Hz.
                    double f0    = 158.0 * (0.95 + rnd.NextDouble() * 0.1);
                    double f1    = 28.0  * (0.9  + rnd.NextDouble() * 0.2);
                    double decay = 0.18  * (0.9  + rnd.NextDouble() * 0.2);
                    int n        = 18522;
                    var buf      = new float[n];
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t     = i / SampleRate;
                        // A linear sweep from f0 towards f1 keyed to 0.42 s; phase is accumulated
                        // per sample rather than computed as sin(2π·f·t), which keeps the waveform
                        // continuous while the frequency changes.
                        double freq  = f0 + (f1 - f0) * (t / 0.42);
                        phase       += TwoPi * freq / SampleRate;
                        double body  = Math.Sin(phase) * Math.Exp(-t / decay);
                        // A noise click fades linearly to zero over the first 3 ms to add attack;
                        // after that only the body sounds.
                        double click = t < 0.003 ? (1.0 - t / 0.003) * (rnd.NextDouble() * 2.0 - 1.0) * 0.5 : 0.0;
                        // Tanh with a 1.4 gain soft-clips the sum, so peaks stay inside ±1 while
                        // quiet parts get slightly louder.
                        buf[i] = (float)Math.Tanh((body + click) * 1.4);
                    }
                    // The same mono buffer goes to both channels, so the kick stays centred.
                    return Interleave(buf, buf);
                }

                case "Snare":
                {
                    var rnd         = new Random();
                    int n           = (int)(SampleRate * (0.17 + rnd.NextDouble() * 0.03));
                    var buf         = new float[n];
                    double toneFreq = 210.0 * (0.96 + rnd.NextDouble() * 0.08);

                    // Band-pass biquad for the noise part
                    double w0    = 0.45592274337811056;
                    double sn    = Math.Sin(w0);
                    double cs    = Math.Cos(w0);
                    // Band-pass biquad coefficients with alpha = sin(w0)/2, i.e. Q = 1; the b1
                    // term is zero for this filter shape, which is why the loop has no x1 term.
                    double alpha = sn / 2.0;
                    double a0inv = 1.0 / (1.0 + alpha);
                    double b0    = alpha * a0inv;
                    double b2    = -alpha * a0inv;
                    double a1    = -2.0 * cs * a0inv;
                    double a2    = (1.0 - alpha) * a0inv;

                    double x1 = 0, x2 = 0, y1 = 0, y2 = 0, tonePhase = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double t   = i / SampleRate;
                        tonePhase += TwoPi * toneFreq / SampleRate;
                        double x   = rnd.NextDouble() * 2.0 - 1.0;
                        // Direct form I: y uses the previous two inputs and outputs, so the state
                        // shift on the next line must come after this line and before the next
                        // sample.
                        double y   = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                        x2 = x1; x1 = x; y2 = y1; y1 = y;
                        // The filtered noise dies with a 5 ms time constant and the 210 Hz tone
                        // with 75 ms, so the snap comes first and the tonal body carries the tail.
                        double noiseEnv = Math.Exp(-t / 0.005);
                        double toneEnv  = Math.Exp(-t / 0.075);
                        buf[i] = (float)((y * 0.7 + Math.Sin(tonePhase) * 0.3) * (noiseEnv * 0.6 + toneEnv * 0.5));
                    }
                    return Interleave(buf, buf);
                }

                case "HiHat":
                {
                    var rnd   = new Random();
                    var noise = MetallicNoise((int)(SampleRate * (0.055 + rnd.NextDouble() * 0.02)),
                                              320, 0.05, rnd, 7000);
                    // The right channel is the same noise shifted by a few samples (see
                    // HaasDelay), which widens the image without changing the tone.
                    return Interleave(noise, HaasDelay(noise, 0.3));
                }

                case "Clap":
                {
                    var rnd    = new Random();
                    // rnd.Next(2) returns 0 or 1, so a clap has 3 or 4 bursts.
                    int bursts = 3 + rnd.Next(2);
                    int n      = 6174;
                    var left   = new float[n];
                    var right  = new float[n];

                    double w0    = 0.24220895741962123;
                    double sn    = Math.Sin(w0);
                    double cs    = Math.Cos(w0);
                    // Dividing by 2.8 instead of 2 gives a narrower band (Q = 1.4) than the snare
                    // filter.
                    double alpha = sn / 2.8;
                    double a0inv = 1.0 / (1.0 + alpha);
                    double b0    = alpha * a0inv;
                    double b2    = -alpha * a0inv;
                    double a1    = -2.0 * cs * a0inv;
                    double a2    = (1.0 - alpha) * a0inv;

                    // Short, slightly panned hand-clap bursts
                    for (int b = 0; b < bursts; b++)
                    {
                        // Each burst starts b times a random 6 to 10 ms later; e.g. b = 2 with 8
                        // ms gives 2 × 0.008 × 44100 = 705 samples.
                        int offset   = (int)(b * (0.006 + rnd.NextDouble() * 0.004) * SampleRate);
                        double pan   = rnd.NextDouble() * 0.8 - 0.4;
                        // Constant-power panning: gainL² + gainR² = 1; pan 0 gives 0.707 on both
                        // sides, pan 0.4 gives 0.548 left and 0.837 right.
                        double gainL = Math.Sqrt(0.5 * (1.0 - pan));
                        double gainR = Math.Sqrt(0.5 * (1.0 + pan));
                        // Filter state is reset per burst so each burst starts cleanly instead of
                        // inheriting the previous burst's ringing.
                        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
                        // A burst lasts up to 882 samples, and the offset + i < n test stops it at
                        // the buffer end, so a late burst is cut short rather than overrunning.
                        for (int i = 0; i < 882 && offset + i < n; i++)
                        {
                            double t = i / SampleRate;
                            double x = rnd.NextDouble() * 2.0 - 1.0;
                            double y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                            x2 = x1; x1 = x; y2 = y1; y1 = y;
                            float s = (float)(y * Math.Exp(-t / 0.012) * 0.8);
                            // Bursts are added, not assigned, so overlapping bursts and the room
                            // tail below mix together.
                            left [offset + i] += s * (float)gainL;
                            right[offset + i] += s * (float)gainR;
                        }
                    }

                    // Room tail
                    double tx1 = 0, tx2 = 0, ty1 = 0, ty2 = 0;
                    // The tail runs over the whole buffer with its own filter state but the same
                    // coefficients, decaying with a 50 ms time constant at a quarter of the burst
                    // level.
                    for (int i = 0; i < n; i++)
                    {
                        double t = i / SampleRate;
                        double x = rnd.NextDouble() * 2.0 - 1.0;
                        double y = b0 * x + b2 * tx2 - a1 * ty1 - a2 * ty2;
                        tx2 = tx1; tx1 = x; ty2 = ty1; ty1 = y;
                        float s = (float)(y * Math.Exp(-t / 0.05) * 0.25);
                        left[i]  += s;
                        right[i] += s;
                    }
                    return Interleave(left, right);
                }

                case "Tom1":
                case "Tom2":
                case "Tom3":
                {
                    var rnd = new Random();
                    // The three toms differ only in these tuples (start and end pitch, decay and
                    // length in seconds); anything that reaches this case other than Tom1 or Tom2
                    // uses the Tom3 values.
                    var (startFreq, endFreq, decay, length) = type switch {
                        "Tom1" => (115.0, 50.0, 0.14, 0.33),
                        "Tom2" => ( 88.0, 38.0, 0.13, 0.32),
                        _      => ( 68.0, 30.0, 0.13, 0.31)
                    };
                    double start = startFreq * (0.96 + rnd.NextDouble() * 0.08);
                    int n        = (int)(SampleRate * length);
                    var buf      = new float[n];
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t        = i / SampleRate;
                        double progress = t / length;
                        // The pitch falls exponentially from start to endFreq; at the buffer's end
                        // progress is 1 and exp(-4.5) ≈ 0.011, so it is within about 1% of
                        // endFreq.
                        double freq     = endFreq + (start - endFreq) * Math.Exp(-progress * 4.5);
                        phase          += TwoPi * freq / SampleRate;
                        // A 2 ms linear click of height 0.3 is added without noise, giving a tuned
                        // stick attack.
                        double click    = t < 0.002 ? (1.0 - t / 0.002) * 0.3 : 0.0;
                        buf[i] = (float)(Math.Sin(phase) * Math.Exp(-t / decay) + click);
                    }
                    return Interleave(buf, HaasDelay(buf, 0.2));
                }

                case "Crash":
                {
                    var rnd   = new Random();
                    int n     = (int)(SampleRate * (0.85 + rnd.NextDouble() * 0.15));
                    var noise = MetallicNoise(n, 280, 0.42, rnd, 5000);
                    var buf   = new float[n];

                    // Band-pass with a falling centre frequency
                    double lastCutoff = -1.0;
                    double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
                    double b0 = 0, b2 = 0, a1 = 0, a2 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double t      = i / SampleRate;
                        // The band centre slides from 10200 Hz at t = 0 down towards 1200 Hz as
                        // the exponential term decays.
                        double cutoff = 9000.0 * Math.Exp(-t * 1.2) + 1200.0;
                        // Coefficients are recomputed only when the cutoff has moved more than 2%
                        // since the last update, which saves trigonometry on most samples at the
                        // cost of small pitch steps.
                        if (Math.Abs(cutoff - lastCutoff) > cutoff * 0.02)
                        {
                            lastCutoff   = cutoff;
                            double w0    = TwoPi * Math.Min(cutoff, 20000.0) / SampleRate;
                            double sn    = Math.Sin(w0);
                            double cs    = Math.Cos(w0);
                            double alpha = sn / 1.8;
                            double a0inv = 1.0 / (1.0 + alpha);
                            b0 = alpha * a0inv;
                            b2 = -alpha * a0inv;
                            a1 = -2.0 * cs * a0inv;
                            a2 = (1.0 - alpha) * a0inv;
                        }
                        double x = noise[i];
                        double y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                        x2 = x1; x1 = x; y2 = y1; y1 = y;
                        buf[i] = (float)y;
                    }
                    // The crash gets the widest Haas offset of the cymbal family (0.5 ms, 22
                    // samples).
                    return Interleave(buf, HaasDelay(buf, 0.5));
                }

                case "Rimshot":
                {
                    var rnd      = new Random();
                    int n        = (int)(SampleRate * (0.065 + rnd.NextDouble() * 0.01));
                    var buf      = new float[n];
                    double freq  = 1100.0 * (0.95 + rnd.NextDouble() * 0.1);
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t = i / SampleRate;
                        phase   += TwoPi * freq / SampleRate;
                        // Equal parts noise and 1100 Hz sine under one fast 19 ms decay give a
                        // short, bright crack.
                        buf[i] = (float)(((rnd.NextDouble() * 2.0 - 1.0) * 0.52 + Math.Sin(phase) * 0.48)
                                         * Math.Exp(-t / 0.019));
                    }
                    return Interleave(buf, buf);
                }

                case "Cowbell":
                {
                    var rnd   = new Random();
                    int n     = (int)(SampleRate * (0.46 + rnd.NextDouble() * 0.06));
                    var buf   = new float[n];
                    // Two partials, each given ±3% random detune, are mixed at equal level under
                    // an 0.18 s decay.
                    double f1 = 562.0 * (0.97 + rnd.NextDouble() * 0.06);
                    double f2 = 845.0 * (0.97 + rnd.NextDouble() * 0.06);
                    double p1 = 0.0, p2 = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t = i / SampleRate;
                        p1 += TwoPi * f1 / SampleRate;
                        p2 += TwoPi * f2 / SampleRate;
                        buf[i] = (float)((Math.Sin(p1) * 0.5 + Math.Sin(p2) * 0.5) * Math.Exp(-t / 0.18));
                    }
                    return Interleave(buf, HaasDelay(buf, 0.35));
                }

                case "Cymbal":
                {
                    var rnd   = new Random();
                    var noise = MetallicNoise((int)(SampleRate * (0.55 + rnd.NextDouble() * 0.1)),
                                              240, 0.24, rnd, 6000);
                    return Interleave(noise, HaasDelay(noise, 0.45));
                }

                case "Shaker":
                {
                    var rnd   = new Random();
                    var noise = MetallicNoise((int)(SampleRate * (0.055 + rnd.NextDouble() * 0.015)),
                                              900, 0.014, rnd, 4000);
                    return Interleave(noise, HaasDelay(noise, 0.25));
                }

                case "Synth":
                {
                    var rnd   = new Random();
                    int n     = (int)(SampleRate * (0.22 + rnd.NextDouble() * 0.03));
                    var buf   = new float[n];
                    double f1 = 440.0 * (0.98 + rnd.NextDouble() * 0.04);
                    double f2 = 880.0 * (0.98 + rnd.NextDouble() * 0.04);
                    double p1 = 0.0, p2 = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t      = i / SampleRate;
                        p1           += TwoPi * f1 / SampleRate;
                        p2           += TwoPi * f2 / SampleRate;
                        // A 3 ms linear attack ramp, capped at 1 by Math.Min, avoids a click at
                        // the first sample.
                        double attack = Math.Min(1.0, t / 0.003);
                        buf[i] = (float)((Math.Sin(p1) * 0.65 + Math.Sin(p2) * 0.35) * attack * Math.Exp(-t / 0.078));
                    }
                    return Interleave(buf, HaasDelay(buf, 0.3));
                }

                case "Bass":
                {
                    var rnd      = new Random();
                    int n        = (int)(SampleRate * (0.28 + rnd.NextDouble() * 0.04));
                    var buf      = new float[n];
                    double start = 82.0 * (0.96 + rnd.NextDouble() * 0.08);
                    double end   = 56.0 * (0.96 + rnd.NextDouble() * 0.08);
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t    = i / SampleRate;
                        // Linear downward sweep from about 82 Hz towards 56 Hz, keyed to 0.29 s.
                        double freq = start + (end - start) * (t / 0.29);
                        phase      += TwoPi * freq / SampleRate;
                        buf[i] = (float)(Math.Sin(phase) * Math.Exp(-t / 0.14));
                    }
                    return Interleave(buf, buf);
                }

                case "Vocal":
                {
                    var rnd      = new Random();
                    int n        = (int)(SampleRate * (0.2 + rnd.NextDouble() * 0.03));
                    var buf      = new float[n];
                    double start = 220.0 * (0.96 + rnd.NextDouble() * 0.08);
                    double end   = 680.0 * (0.96 + rnd.NextDouble() * 0.08);
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t      = i / SampleRate;
                        // Upward sweep from about 220 Hz towards 680 Hz with a 4 ms attack and a
                        // short 68 ms decay.
                        double freq   = start + (end - start) * (t / 0.21);
                        phase        += TwoPi * freq / SampleRate;
                        double attack = Math.Min(1.0, t / 0.004);
                        buf[i] = (float)(Math.Sin(phase) * attack * Math.Exp(-t / 0.068));
                    }
                    return Interleave(buf, HaasDelay(buf, 0.3));
                }

                case "FX":
                {
                    var rnd      = new Random();
                    int n        = (int)(SampleRate * (0.27 + rnd.NextDouble() * 0.04));
                    var buf      = new float[n];
                    double start = 860.0 * (0.9 + rnd.NextDouble() * 0.2);
                    double end   = 175.0 * (0.9 + rnd.NextDouble() * 0.2);
                    double phase = 0.0;
                    for (int i = 0; i < n; i++)
                    {
                        double t     = i / SampleRate;
                        // Downward sweep from about 860 Hz towards 175 Hz, with 24% white noise
                        // mixed under the tone.
                        double freq  = start + (end - start) * (t / 0.29);
                        phase       += TwoPi * freq / SampleRate;
                        double noise = (rnd.NextDouble() * 2.0 - 1.0) * 0.24;
                        buf[i] = (float)((Math.Sin(phase) * 0.76 + noise) * Math.Exp(-t / 0.097));
                    }
                    return Interleave(buf, HaasDelay(buf, 0.4));
                }

                default:
                    // Recursion with a known type, so it always returns the kick.
                    return MakeDrum("Kick");
            }
        }

        // Intercala dos canales mono en un buffer estéreo (L,R,L,R…) para PlayOneShotStereo.
        private static float[] Interleave(float[] left, float[] right)
        {
            // Output length follows the shorter input, so mismatched channels are truncated; e.g.
            // 100 and 98 samples give 196 floats.
            int n   = Math.Min(left.Length, right.Length);
            var buf = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                buf[2 * i]     = left[i];
                buf[2 * i + 1] = right[i];
            }
            return buf;
        }

        // Copia del canal retrasada unos milisegundos (efecto Haas): abre la imagen estéreo.
        private static float[] HaasDelay(float[] src, double delayMs)
        {
            // delayMs is converted to samples at 44.1 samples per millisecond and truncated; e.g.
            // 0.3 ms gives 13 samples.
            int d   = (int)(delayMs * 44.1);
            var buf = new float[src.Length];
            // The first d output samples stay zero, and the tail of src beyond src.Length - d is
            // dropped, so the result keeps src's length.
            for (int i = d; i < src.Length; i++) buf[i] = src[i - d];
            return buf;
        }

        // Ruido metálico estilo 808: seis cuadradas desafinadas sobre baseFreq + ruido blanco,
        // pasa-banda en bandFreq y envolvente exp(-t/decay). Mono, n muestras a 44.1 kHz.
        private static float[] MetallicNoise(int n, double baseFreq, double decay, Random rnd, double bandFreq)
        {
            // Six fixed frequency ratios over baseFreq; each term below contributes a square wave
            // of ±1 built from the sign of a sine.
            double[] ratios = [1.0, 1.4471, 1.6170, 1.9265, 2.5028, 2.6637];
            // The returned coefficients feed the same direct-form biquad as the drum cases, with Q
            // 1.2 around bandFreq.
            var (b0, b2, a1, a2) = BandPassCoefficients(bandFreq, 1.2);
            var buf = new float[n];
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, sq = 0;
                foreach (var r in ratios) sq += Math.Sin(2.0 * Math.PI * baseFreq * r * t) >= 0 ? 1.0 : -1.0;
                // The six squares are averaged to the range ±1 and weighted 0.6, with 0.4 white
                // noise added, so x stays within ±1.
                double x = sq / ratios.Length * 0.6 + (rnd.NextDouble() * 2.0 - 1.0) * 0.4;
                double y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                // Output is doubled after filtering to make up band-pass loss, then shaped by
                // exp(-t/decay).
                buf[i] = (float)(y * 2.0 * Math.Exp(-t / decay));
            }
            return buf;
        }

        // ── Pads: batería/sonidos sintetizados y samples en Sample0-3 ──────────
        private void DrumPad_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The pad's Tag holds the sound type name; buttons without a string Tag are ignored.
            if (sender is System.Windows.FrameworkElement { Tag: string sample })
                RadioEngineService.Instance.PlayOneShotStereo(MakeDrum(sample));
        }

        /// <summary>
        /// Index 3 and any other value, including negatives, map to Sample3.
        /// </summary>
        private static AudioService GetSampleSvc(int i) => i switch
        {
            0 => RadioEngineService.Instance.Sample0,
            1 => RadioEngineService.Instance.Sample1,
            2 => RadioEngineService.Instance.Sample2,
            _ => RadioEngineService.Instance.Sample3,
        };

        // Clic: pad vacío → elegir archivo; sonando → parar; cargado → tocar desde el inicio.
        private void SamplePad_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The Tag must parse as an integer pad index; otherwise the click is ignored.
            if (sender is not System.Windows.Controls.Button btn || !int.TryParse(btn.Tag?.ToString(), out int i)) return;
            var svc = GetSampleSvc(i);
            // A second click on a playing pad stops it and does not restart it.
            if (svc.IsPlaying) { svc.Stop(); return; }
            // An empty pad opens the file dialog first; cancelling or a failed load leaves the pad
            // silent.
            if (string.IsNullOrEmpty(svc.FilePath) && !LoadSample(btn, i)) return;
            svc.Play();
            // Bold marks the pad as playing; the handler added in LoadSample sets it back when
            // playback stops.
            btn.FontWeight = System.Windows.FontWeights.Bold;
        }

        // Clic derecho: cambiar el archivo del pad.
        private void SamplePad_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && int.TryParse(btn.Tag?.ToString(), out int i))
                LoadSample(btn, i);
            // Marked handled even when the Tag is not a number, so the right-click never routes
            // further.
            e.Handled = true;
        }

        private bool LoadSample(System.Windows.Controls.Button btn, int i)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title  = $"Cargar sample {i + 1}",
                Filter = "Audio|*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|Todos|*.*"
            };
            // Cancelling the dialog returns false without touching the loaded sample.
            if (dlg.ShowDialog() != true) return false;
            var svc = GetSampleSvc(i);
            // A load failure is logged and reported as false, leaving the button label unchanged.
            try { svc.Load(dlg.FileName); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Sample {Idx}: no se pudo cargar {Path}", i, dlg.FileName); return false; }
            btn.Content = Path.GetFileNameWithoutExtension(dlg.FileName);
            // A freshly loaded pad is not playing, so it is shown in normal weight.
            btn.FontWeight = System.Windows.FontWeights.Normal;
            // The stopped handler is attached only once per pad index, so reloading does not stack
            // handlers; the handler keeps the button it was created with.
            if (_sampleStoppedHandlers[i] == null)
            {
                // InvokeAsync queues the font reset on the view's dispatcher, so the stop event
                // can be handled from any thread.
                _sampleStoppedHandlers[i] = () => Dispatcher.InvokeAsync(() => btn.FontWeight = System.Windows.FontWeights.Normal);
                svc.PlaybackStopped += _sampleStoppedHandlers[i];
            }
            return true;
        }

        // ── Player logic ─────────────────────────────────────────────────────
        private void LoadDeck(string deck)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title  = "Cargar audio — Deck " + deck,
                Filter = "Audio|*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|Todos|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            // Cancelling the dialog leaves the deck as it was.
            LoadDeck(deck, dlg.FileName);
        }

        /// <summary>Carga un archivo directamente en un deck sin abrir diálogo.</summary>
        private void LoadDeck(string deck, string filePath)
            => RadioEngineService.Instance.LoadDeck(deck, filePath);

        /// <summary>
        /// Pauses a playing deck; otherwise starts it, but only if a track with a known duration is
        /// loaded.
        /// </summary>
        private void TogglePlay(string deck)
        {
            var audio  = deck == "A" ? _deckA : _deckB;
            var icon   = deck == "A" ? IcoPlayA : IcoPlayB;
            var timer  = deck == "A" ? _timerA : _timerB;

            // Pausar siempre es seguro
            if (audio.IsPlaying) { audio.Pause(); icon.Text = "▶"; timer.Stop();
                RadioEngineService.Instance.ApplyDeckVolumes();
                return; }

            // Iniciar solo si hay un track válido cargado
            if (audio.Duration == TimeSpan.Zero) return;

            audio.Play(); icon.Text = "⏸"; timer.Start();
            // Volumes are reapplied after the play state changes so the engine's mix matches which
            // decks are running.
            RadioEngineService.Instance.ApplyDeckVolumes();

            // Notify AutoDJ which deck started playing.
            if (RadioEngineService.Instance.AutoDJ.IsEnabled)
                RadioEngineService.Instance.AutoDJ.SetActiveDeck(deck);

            // Log to history: track title, deck label, duration, file path
            AddToHistory(
                deck == "A" ? TxtTitleA.Text : TxtTitleB.Text,
                $"Deck {deck}",
                FormatTime(audio.Duration),
                audio.FilePath ?? "");

            // Refreshed after starting, since the deck that just began no longer counts as the
            // next track.
            UpdateNextTrackDisplay();
        }

        /// <summary>
        /// Unlike OnDeckStopped, this actively stops the player and then resets the same display
        /// elements.
        /// </summary>
        private void StopDeck(string deck)
        {
            var audio = deck == "A" ? _deckA : _deckB;
            var icon  = deck == "A" ? IcoPlayA : IcoPlayB;
            var timer = deck == "A" ? _timerA : _timerB;
            audio.Stop(); icon.Text = "▶"; timer.Stop();
            RadioEngineService.Instance.ApplyDeckVolumes();
            UpdateDeckDisplay(deck);
        }

        private void SeekRelative(string deck, int seconds)
        {
            var audio = deck == "A" ? _deckA : _deckB;
            if (audio.Duration == TimeSpan.Zero) return;
            // Example: position 0:05 and seconds -10 gives -0:05, which the next line clamps to
            // zero; overshooting past the end clamps to Duration.
            var pos = audio.Position + TimeSpan.FromSeconds(seconds);
            pos = pos < TimeSpan.Zero ? TimeSpan.Zero : pos > audio.Duration ? audio.Duration : pos;
            audio.Seek(pos);
            UpdateDeckDisplay(deck);
        }

        /// <summary>
        /// Only resets the UI and volumes for a deck that has already stopped; it does not call
        /// Stop on the player.
        /// </summary>
        private void OnDeckStopped(string deck)
        {
            var icon = deck == "A" ? IcoPlayA : IcoPlayB;
            var timer = deck == "A" ? _timerA : _timerB;
            icon.Text = "▶"; timer.Stop();
            RadioEngineService.Instance.ApplyDeckVolumes();
            UpdateDeckDisplay(deck);
        }

        private void UpdateDeckDisplay(string deck)
        {
            var audio    = deck == "A" ? _deckA : _deckB;
            var timeTb   = deck == "A" ? TxtTimeA : TxtTimeB;
            var posTb    = deck == "A" ? TxtPosA  : TxtPosB;
            var slider   = deck == "A" ? SliderA   : SliderB;
            var seeking  = deck == "A" ? _seekingA : _seekingB;

            var pos = audio.Position; var dur = audio.Duration;
            timeTb.Text = FormatTime(pos);
            // Both text blocks show the current position.
            posTb.Text  = FormatTime(pos);

            // The slider is a 0 to 100 percentage, e.g. 30 s of 120 s sets 25; it is not moved
            // while the user is dragging it, so the update does not fight the drag.
            if (dur.TotalSeconds > 0 && !seeking)
                slider.Value = pos.TotalSeconds / dur.TotalSeconds * 100;

            // Movimiento sobre el waveform
            var wCanvas = deck == "A" ? WaveformCanvasA : WaveformCanvasB;
            var head    = deck == "A" ? PlayheadA : PlayheadB;
            if (dur.TotalSeconds > 0 && wCanvas.ActualWidth > 0)
            {
                double frac = pos.TotalSeconds / dur.TotalSeconds;
                // The playhead is placed by left margin at the same fraction of the canvas width,
                // one pixel left; e.g. width 400 at 25% gives 99.
                head.Margin     = new System.Windows.Thickness(frac * wCanvas.ActualWidth - 1, 0, 0, 0);
                head.Visibility = System.Windows.Visibility.Visible;
            }
        }

        // ── Track info display helpers ────────────────────────────────────────

        private void UpdateNextTrackDisplay()
        {
            string track = "", artist = "";
            // Deck B is preferred: it is shown if it is loaded and not playing; deck A is used
            // only if B does not qualify.
            if (!_deckB.IsPlaying && _deckB.Duration > TimeSpan.Zero)
            { track = TxtTitleB.Text; artist = $"Deck B · {FormatTime(_deckB.Duration)}"; }
            else if (!_deckA.IsPlaying && _deckA.Duration > TimeSpan.Zero)
            { track = TxtTitleA.Text; artist = $"Deck A · {FormatTime(_deckA.Duration)}"; }
            // If both decks are playing or empty, placeholders are shown.
            TxtNextTrack.Text  = string.IsNullOrEmpty(track) ? "—" : track;
            TxtNextArtist.Text = string.IsNullOrEmpty(artist) ? "Carga una canción en el Deck A o B" : artist;
        }

        // ── Waveform ──────────────────────────────────────────────────────────

        private async Task ComputeAndDrawWaveformAsync(string deck, string filePath)
        {
            // A missing or blank path returns without clearing the previous waveform.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
            // Peak extraction reads the whole file, so it runs on the thread pool to keep the UI
            // responsive.
            var peaks = await Task.Run(() => ComputePeaks(filePath, 200));
            // Peaks are cached per deck so WaveformCanvas_SizeChanged can redraw them later
            // without reading the file again.
            base.Dispatcher.Invoke(() => {
                if (deck == "A") { _peaksA = peaks; DrawWaveform(WaveformCanvasA, peaks, System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED)); }
                else             { _peaksB = peaks; DrawWaveform(WaveformCanvasB, peaks, System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16)); }
            });
        }

        private static float[] ComputePeaks(string filePath, int barCount)
        {
            var peaks = new float[barCount];
            try
            {
                using var reader = new AudioFileReader(filePath);
                // AudioFileReader delivers float samples and Length is in bytes, so dividing by
                // sizeof(float) gives the sample count.
                long totalFrames = reader.Length / sizeof(float);
                // Each bar covers an equal share of samples, at least 1 and at most 44100 × 4;
                // e.g. 8,000,000 samples over 200 bars gives 40,000 per chunk.
                int chunkSize    = Math.Min((int)Math.Max(1, totalFrames / barCount), 44100 * 4);
                var buf          = new float[chunkSize];
                for (int i = 0; i < barCount; i++)
                {
                    int read = reader.Read(buf, 0, chunkSize);
                    // At end of stream the remaining bars keep their default zero.
                    if (read == 0) break;
                    float peak = 0f;
                    // The bar value is the largest absolute sample in the chunk.
                    for (int j = 0; j < read; j++) { float v = Math.Abs(buf[j]); if (v > peak) peak = v; }
                    peaks[i] = peak;
                }
            }
            catch { }
            // If opening or reading throws, the bars filled so far are returned and the rest stay
            // at zero.
            return peaks;
        }

        private static void DrawWaveform(System.Windows.Controls.Canvas canvas, float[] peaks,
                                         System.Windows.Media.Color barColor)
        {
            // Clearing first means an empty or not yet laid out canvas ends up blank rather than
            // showing stale bars.
            canvas.Children.Clear();
            if (peaks == null || peaks.Length == 0) return;
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            // Before layout ActualWidth and ActualHeight are 0, so nothing is drawn until the
            // size-changed handler runs.
            if (w < 1 || h < 1) return;

            double barW  = w / peaks.Length;
            double halfH = h / 2.0;

            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(180, barColor.R, barColor.G, barColor.B));
            // Freezing lets every rectangle share the one brush.
            brush.Freeze();

            for (int i = 0; i < peaks.Length; i++)
            {
                // Bars are mirrored around the centre line with half-height at least 1.5, so
                // silence shows as a 3-pixel line; e.g. height 60 and peak 0.5 give a 30-pixel bar
                // starting at y = 15.
                double barH = Math.Max(1.5, peaks[i] * halfH);
                var rect = new System.Windows.Shapes.Rectangle {
                    Width = Math.Max(1, barW - 0.8), Height = barH * 2, Fill = brush
                };
                System.Windows.Controls.Canvas.SetLeft(rect, i * barW);
                System.Windows.Controls.Canvas.SetTop (rect, halfH - barH);
                canvas.Children.Add(rect);
            }
        }

        private void WaveformCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // The canvas Tag holds the deck letter; bar geometry depends on the canvas size, so
            // every resize redraws from the cached peaks.
            if (sender is not System.Windows.Controls.Canvas c || c.Tag is not string deck) return;
            var peaks = deck == "A" ? _peaksA : _peaksB;
            // Nothing is drawn until a waveform has been computed for that deck.
            if (peaks == null) return;
            var col   = deck == "A"
                ? System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED)
                : System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16);
            DrawWaveform(c, peaks, col);
        }

        // ── Volume ─────────────────────────────────────────────────────────────

        private void SliderVolA_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider percent becomes the engine's channel gain, e.g. 75 gives 0.75.
            RadioEngineService.Instance.ChannelVolumeA = (float)(e.NewValue / 100.0);
            // The label field can still be null if the slider raises the event before it is
            // assigned, so only the label update is guarded.
            if (TxtVolA is not null) TxtVolA.Text = $"{(int)e.NewValue}%";
        }
        private void SliderVolB_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            RadioEngineService.Instance.ChannelVolumeB = (float)(e.NewValue / 100.0);
            if (TxtVolB is not null) TxtVolB.Text = $"{(int)e.NewValue}%";
        }

        // ── Pitch Fader ───────────────────────────────────────────────────────
        private void SliderPitchA_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The early return also skips setting PitchRate while the label is not yet available.
            if (TxtPitchA is null) return;
            int pct = (int)System.Math.Round(e.NewValue);
            // The label shows the rounded percent with an explicit sign, e.g. 6.4 gives "+6%" and
            // -0.4 rounds to "±0%".
            TxtPitchA.Text = pct == 0 ? "±0%" : pct > 0 ? $"+{pct}%" : $"{pct}%";
            // Percent becomes a rate factor around 1, e.g. +8 gives 1.08 and -8 gives 0.92; the
            // unrounded value is used.
            _deckA.PitchRate = (float)(1.0 + e.NewValue / 100.0);
        }
        private void SliderPitchB_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtPitchB is null) return;
            int pct = (int)System.Math.Round(e.NewValue);
            TxtPitchB.Text = pct == 0 ? "±0%" : pct > 0 ? $"+{pct}%" : $"{pct}%";
            _deckB.PitchRate = (float)(1.0 + e.NewValue / 100.0);
        }

        private void CboPitchRangeA_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => ApplyPitchRange(SliderPitchA, CboPitchRangeA.SelectedIndex);

        private void CboPitchRangeB_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => ApplyPitchRange(SliderPitchB, CboPitchRangeB.SelectedIndex);

        private static void ApplyPitchRange(System.Windows.Controls.Slider slider, int index)
        {
            // The index is clamped, so no selection (-1) uses the first range and an index past
            // the end uses the last.
            double range = PitchRanges[System.Math.Clamp(index, 0, PitchRanges.Length - 1)];
            slider.Minimum = -range;
            slider.Maximum =  range;
            // Narrowing the range pulls the current pitch inside it, e.g. value 12 with range 8
            // becomes 8; a changed value raises ValueChanged, which updates the deck's rate.
            slider.Value   = System.Math.Clamp(slider.Value, -range, range);
        }

        // ── Key Lock toggle ───────────────────────────────────────────────────
        private void BtnKeyLock_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string deck) return;
            var audio = deck == "A" ? _deckA : _deckB;
            // Toggles the deck's current key-lock state and mirrors it on the button: purple and
            // bold when on, muted and normal when off.
            bool newState = !audio.KeyLockEnabled;
            audio.KeyLockEnabled = newState;
            btn.Foreground = newState
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED))
                : GetBrush("BrTextMuted");
            btn.FontWeight = newState ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }

        // ── Master Deck ───────────────────────────────────────────────────────
        private void BtnMasterDeck_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string deck) return;
            _masterDeck = deck;
            // Each master button is lit in its own deck colour only when it is the selected deck;
            // a Tag other than A or B leaves both muted.
            BtnMasterA.Foreground = _masterDeck == "A"
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED))
                : GetBrush("BrTextMuted");
            BtnMasterA.FontWeight = _masterDeck == "A" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            BtnMasterB.Foreground = _masterDeck == "B"
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16))
                : GetBrush("BrTextMuted");
            BtnMasterB.FontWeight = _masterDeck == "B" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }

        // ── Helpers ─────────────────────────────────────────────────────────

        private static string FormatTime(TimeSpan t)
        {
            // Hours appear only for an hour or more, e.g. 1 h 5 min 3 s gives "1:05:03" and 4 min
            // 7 s gives "04:07".
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
                                     : $"{t.Minutes:D2}:{t.Seconds:D2}";
        }

        /// <summary>
        /// A missing resource falls back to gray, so callers always get a brush.
        /// </summary>
        private static System.Windows.Media.Brush GetBrush(string key) =>
            System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.Gray;

        // ── AutoDJ — Browser Panel ────────────────────────────────────────────

        private void BrowserSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string src) return;
            _browserSource     = src;
            // Switching source drops the selected playlist and sort column before the list is
            // rebuilt.
            _browserPlaylistId = null;
            _browserSortCol    = "";
            HighlightBrowserSource(btn);
            RefreshBrowser();
        }

        /// <summary>
        /// Exactly one of the four source buttons is highlighted when active is one of them; any
        /// other button leaves all four muted.
        /// </summary>
        private void HighlightBrowserSource(System.Windows.Controls.Button active)
        {
            var on  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED));
            var off = GetBrush("BrTextMuted");
            foreach (var b in new[] { BtnBrowserMusica, BtnBrowserListas,
                                      BtnBrowserHistorial, BtnBrowserFavoritos })
            {
                b.Foreground = (b == active) ? on  : off;
                b.FontWeight = (b == active) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            }
        }

        /// <summary>
        /// Every text change triggers a full refresh of the browser list.
        /// </summary>
        private void TxtBrowserSearch_TextChanged(object sender,
            System.Windows.Controls.TextChangedEventArgs e) => RefreshBrowser();
    }
}
