using System;

namespace StreamBoss.Views.TvVideo
{
    /// <summary>Un video en la cola de TV: título, ruta y duración (se completa al abrirlo).</summary>
    public sealed record VideoQueueItem(string Title, string Path, TimeSpan Duration)
    {
        public string DurationText => Duration.TotalHours >= 1
            ? $"{(int)Duration.TotalHours}:{Duration.Minutes:D2}:{Duration.Seconds:D2}"
            : $"{Duration.Minutes:D2}:{Duration.Seconds:D2}";
    }
}
