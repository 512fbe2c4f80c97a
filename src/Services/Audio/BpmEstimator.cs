using System;
using System.Collections.Generic;
using NAudio.Wave;
using Serilog;

namespace StreamBoss.Services.Audio;

/// <summary>
/// Estimación de BPM por autocorrelación de la energía RMS por ventanas — sin
/// dependencias externas. Lee hasta 60 segundos del inicio del archivo.
/// </summary>
public static class BpmEstimator
{
    /// <summary>
    /// Estima un BPM para un archivo de audio leyendo hasta ~60 s. Devuelve 0
    /// si el archivo es muy corto o no se puede leer.
    /// </summary>
    public static double EstimateBpm(string filePath)
    {
        try
        {
            using var reader = new AudioFileReader(filePath);
            int rate = reader.WaveFormat.SampleRate;
            int channels = reader.WaveFormat.Channels;
            if (rate <= 0 || channels <= 0) return 0;

            // 60 segundos máximo.
            int maxSamplesInterleaved = rate * channels * 60;
            // One second of interleaved samples per read, a whole number of frames for any channel
            // count.
            var floatBuffer = new float[rate * channels];
            var mono = new List<float>(rate * 60);

            int totalRead = 0;
            while (totalRead < maxSamplesInterleaved)
            {
                int read = reader.Read(floatBuffer, 0, floatBuffer.Length);
                if (read == 0) break;

                // Mezcla a mono (promedio de canales) en la forma en que se lee.
                for (int i = 0; i + channels <= read; i += channels)
                {
                    float sum = 0;
                    for (int ch = 0; ch < channels; ch++) sum += floatBuffer[i + ch];
                    mono.Add(sum / channels);
                }
                // Counts interleaved samples, the same unit as the 60-second cap.
                totalRead += read;
            }

            if (mono.Count < rate * 5) return 0; // canción muy corta — inestable

            // Ventana RMS: rate/100 muestras (0.01 s).
            int window = (int)(rate / 100.0);
            int windowCount = mono.Count / window;
            if (windowCount < 200) return 0;

            var rms = new double[windowCount];
            for (int w = 0; w < windowCount; w++)
            {
                double sum = 0;
                int start = w * window;
                int end = Math.Min(start + window, mono.Count);
                for (int i = start; i < end; i++) sum += (double)mono[i] * mono[i];
                // windowCount truncates, so every window is full and the trailing partial window
                // is dropped.
                rms[w] = Math.Sqrt(sum / window);
            }

            // Señal de cambio positivo por ventana: rectificar a no negativo
            // evita que la caída de energía al final de cada golpe cuente igual.
            var flux = new double[windowCount];
            for (int w = 1; w < windowCount; w++)
                flux[w] = Math.Max(0, rms[w] - rms[w - 1]);

            // Lags count 0.01 s windows, so 31 to 100 windows span 0.31 to 1.0 s, about 193.5 to
            // 60 BPM before folding.
            const int pmin = 31;
            const int pmax = 100;

            // Starting below zero lets the first lag win even when all flux is zero.
            double bestLag = -1;
            int bestLagIdx = pmin;
            for (int lag = pmin; lag <= pmax && lag < flux.Length; lag++)
            {
                double acf = 0;
                for (int i = 0; i + lag < flux.Length; i++) acf += flux[i] * flux[i + lag];
                if (acf > bestLag) { bestLag = acf; bestLagIdx = lag; }
            }

            if (bestLagIdx <= 0) return 0;

            // Periodo en ventanas → BPM, doblando/mitad para llevarlo a un rango
            // natural.
            double bpm = 6000.0 / bestLagIdx;
            while (bpm < 70) bpm *= 2;
            while (bpm > 180) bpm /= 2;
            // 100 windows per second times 60 gives 6000 / lag; lag 90 gives 66.7, doubled to
            // 133.3.
            return Math.Round(bpm, 1);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "BPM: no se pudo estimar para {File}", filePath);
            // Unreadable files report 0, like clips too short to estimate.
            return 0;
        }
    }
}
