using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Estudio
{
    public partial class EstudioView : UserControl
    {
        // Colores del badge del LIVE: verde cuando se está emitiendo,
        // gris cuando está en IDLE.
        private static readonly SolidColorBrush _liveBadgeBg = FrozenBrush(Color.FromArgb(0x3C, 0x22, 0xC5, 0x5E));   // TextSuccess @ 24%
        /// <summary>
        /// Alpha 0x32 = 50/255 ≈ 19.6%; the live badge uses 0x3C = 60/255 ≈ 23.5%.
        /// </summary>
        private static readonly SolidColorBrush _idleBadgeBg = FrozenBrush(Color.FromArgb(0x32, 0x2A, 0x2A, 0x55));    // BgActive @ 19%
        /// <summary>
        /// Same green as the live badge, opaque.
        /// </summary>
        private static readonly SolidColorBrush _liveStateColor = FrozenBrush(Color.FromRgb(0x22, 0xC5, 0x5E));

        // Tipos de archivo que considera "música" para el navegador de media.
        private static readonly string[] MediaBrowserAudioExts =
        {
            ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".aac", ".wma", ".opus"
        };

        // Color del dot del panel AutoDJ: verde cuando está prendido, cian
        // (no rojo) cuando está apagado — el cian transmite "standby" sin
        // sonar a error o a detención.
        private static readonly SolidColorBrush _autoDjOnColor = FrozenBrush(Color.FromRgb(0x22, 0xC5, 0x5E));     // Verde
        private static readonly SolidColorBrush _autoDjOffColor = FrozenBrush(Color.FromRgb(0x22, 0xD3, 0xEE));    // Cian

        // Etiquetas cortas en castellano para los días, lunes primero.
        private static readonly string[] DayLabels =
        {
            "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom"
        };

        /// <summary>
        /// Unlike MediaBrowserAudioExts, this list has no ".opus".
        /// </summary>
        private static readonly string[] AudioExtensions =
        {
            ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac", ".wma"
        };

        // TextBlock para los labels de control: FontSize fijo 10, color
        // atenuado y recorte con elipsis.
        internal static TextBlock ControlLabel(string text, TextAlignment align = TextAlignment.Left) =>
            new TextBlock { Text = text, FontSize = 10, Foreground = GetBrush("BrTextMuted"),
                VerticalAlignment = VerticalAlignment.Center, TextAlignment = align,
                TextTrimming = TextTrimming.CharacterEllipsis };

        /// <summary>
        /// Bpm is nullable while Key is not; a positional record compares every field for equality.
        /// </summary>
        private sealed record MediaBrowserRow(string Title, string Artist, string FilePath, double? Bpm, string Key,
            TimeSpan Duration, DateTime DateAdded, bool IsFavorite, bool ShowFavorite);
    }
}
