/*
 * Holds shared constants, small control builders and nested helper types for the DJ view's
 * dynamically built widgets. ScratchProvider is an NAudio sample source that makes a scratch sound
 * by band-passing white noise, using a centre, gain and direction set through Set. Each library
 * browser row keeps its data, visual and drag state on a BrowserRowScope: a double-click loads the
 * file into deck A, and a drag carries the file path out. FavoriteScope links a row's star button
 * back to the view's library database.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Shapes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.RadioDJ
{
    public partial class RadioDJView : UserControl
    {
        private static readonly string[] FxTags =
            ["REVERB", "DELAY", "FLANGER", "FILTER", "ECHO", "DISTORT", "PHASER", "BITCRUSH"];

        private static readonly (Key Key, string Sample)[] _drumPadKeys = new[]
        {
            (Key.Q, "Kick"),
            (Key.W, "Snare"),
            (Key.E, "HiHat"),
            (Key.R, "Clap"),
            (Key.A, "Tom1"),
            (Key.S, "Tom2"),
            (Key.D, "Tom3"),
            (Key.F, "Crash"),
            (Key.Z, "Rimshot"),
            (Key.X, "Cowbell"),
            (Key.C, "Cymbal"),
            (Key.V, "Shaker"),
            (Key.T, "Synth"),
            (Key.G, "Bass"),
            (Key.B, "Vocal"),
            (Key.N, "FX"),
        };

        private static readonly double[] PitchRanges = [8, 16, 50]; // ±8 / ±16 / ±50 %

        // Library browser
        private static readonly string[] BrowserAudioExts =
            [".mp3", ".flac", ".wav", ".ogg", ".m4a", ".aac", ".wma", ".opus"];

        // Tiny styling helpers used by the dynamically built DJ widget controls.
        private static void AddToColumn(int col, UIElement el, ref GridScope scope)
        {
            // The column is set before the element joins the caller's grid, which comes from the
            // GridScope.
            Grid.SetColumn(el, col);
            scope.grid.Children.Add(el);
        }

        // RBJ band-pass biquad coefficients.
        internal static (double b0, double b2, double a1, double a2) BandPassCoefficients(double f, double Q)
        {
            // Uses a fixed 44.1 kHz rate. Every coefficient is divided by a0 = 1 + alpha, and b1
            // is zero for this filter, so four values are returned. For f = 1000 and Q = 2.2: w ≈
            // 0.1425, alpha ≈ 0.0323 and n ≈ 0.9687, which give b0 ≈ 0.0313, b2 ≈ -0.0313, a1 ≈
            // -1.918 and a2 ≈ 0.938.
            double w = 2 * Math.PI * f / 44100;
            double s = Math.Sin(w), c = Math.Cos(w);
            double al = s / (2 * Q), n = 1 / (1 + al);
            return (al * n, -al * n, -2 * c * n, (1 - al) * n);
        }

        internal static TextBlock MakeCell(string text, TextAlignment align = TextAlignment.Left)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = GetBrush("BrTextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = align,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Produces mono 44.1 kHz float audio. Read fills every request completely and returns
        /// count, so a consumer never sees the end of the stream.
        /// </summary>
        private sealed class ScratchProvider : ISampleProvider
        {
            private readonly Random _rnd = new();

            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 1);

            public double Freq = 800;      // centre frequency Hz
            public double Gain;            // 0-0.85
            public double Dir = 1;         // +1 forward, -1 backward

            /// <summary>
            /// Read takes these values once, at its start, so a change applies from the next
            /// buffer.
            /// </summary>
            public void Set(double freq, double gain, double dir)
            {
                Freq = freq;
                Gain = gain;
                Dir  = dir;
            }

            // RBJ band-pass biquad state (direct form I)
            private double _x1, _x2, _y1, _y2;
            private double _b0, _b2, _a1, _a2;

            private void UpdateCoefficients(double f)
            {
                // Coefficients are not recomputed while the centre moves less than 2 Hz.
                // _currentFreq starts at -1, so the first Read always computes them. Q is fixed at
                // 2.2.
                if (Math.Abs(f - _currentFreq) < 2.0) return;
                _currentFreq = f;
                const double Fs = 44100.0, Q = 2.2;
                double w = 2 * Math.PI * f / Fs;
                double s = Math.Sin(w), c = Math.Cos(w);
                double alpha = s / (2 * Q);
                double n = 1 / (1 + alpha);
                _b0 = alpha * n;
                _b2 = -alpha * n;
                _a1 = -2 * c * n;
                _a2 = (1 - alpha) * n;
            }

            private double _currentFreq = -1;

            public int Read(float[] buffer, int offset, int count)
            {
                // Clamping keeps the centre within 150–4000 Hz and gain at or below 0.85, whatever
                // Set received.
                double filterFreq = Math.Clamp(Freq, 150, 4000);
                double gain       = Math.Clamp(Gain, 0, 0.85);
                UpdateCoefficients(filterFreq);

                // Backward scratch sounds brighter than forward, so a touch of attenuation.
                double dirScale = Dir >= 0 ? 1.0 : 0.78;
                for (int i = 0; i < count; i++)
                {
                    // White noise → band-pass → vinyl needle friction sound.
                    double noise = (_rnd.NextDouble() * 2 - 1);
                    double filtered = _b0 * noise + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                    _x2 = _x1; _x1 = noise;
                    _y2 = _y1; _y1 = filtered;
                    // Output is clamped to ±1. At full gain the multiplier is 0.85 × 5.5 = 4.675
                    // going forward and 0.85 × 0.78 × 5.5 ≈ 3.65 going backward.
                    buffer[offset + i] = (float)Math.Clamp(filtered * gain * dirScale * 5.5, -1, 1);
                }
                return count;
            }
        }
        private sealed record BrowserRow(
            string Title,
            string Artist,
            string FilePath,
            double? Bpm,
            string Key,
            TimeSpan Duration,
            DateTime DateAdded,
            bool IsFavorite,
            bool ShowFavorite);

        /// <summary>
        /// The handlers below read these fields, so grid, view, browserRow and row must be set
        /// before any handler fires.
        /// </summary>
        private sealed class BrowserRowScope
        {
            public Grid grid;
            public RadioDJView view;
            public BrowserRow browserRow;
            public Point dragStart;
            public Border row;
            public bool dragging;

            internal void AddCell(int col, UIElement el)
            {
                Grid.SetColumn(el, col);
                grid.Children.Add(el);
            }

            internal void Row_LoadOnDoubleClick(object sender, MouseButtonEventArgs e)
            {
                if (e.ClickCount == 2)
                {
                    AppState.RequestDeckLoad("A", browserRow.FilePath);
                }
            }

            internal void Row_BeginDrag(object sender, MouseButtonEventArgs e)
            {
                // The position is taken relative to the row, as MouseMove measures it. Clearing
                // dragging re-arms the drag for this press.
                dragStart = e.GetPosition(row);
                dragging = false;
            }

            internal void Row_MouseMove(object sender, MouseEventArgs e)
            {
                if (dragging || e.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                Point p = e.GetPosition(row);
                // Returns only while movement stays under the system threshold on both axes;
                // passing either threshold starts the drag.
                if (Math.Abs(p.X - dragStart.X) <
                        SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(p.Y - dragStart.Y) <
                        SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                // This stays true until the next mouse-down, so further moves during the same
                // press start no second drag. Drop targets must ask for the StreamBossFilePath
                // format.
                dragging = true;
                DataObject data = new("StreamBossFilePath", browserRow.FilePath);
                DragDrop.DoDragDrop(row, data, DragDropEffects.Copy);
            }
        }

        private sealed class FavoriteScope
        {
            public string filePath;
            public BrowserRowScope rowScope;

            internal void FavoriteButton_Click(object sender, RoutedEventArgs e)
            {
                // Toggles the stored flag for this file, then refreshes the browser so the row
                // shows the new state.
                rowScope.view._libraryDb.ToggleFavorite(filePath);
                rowScope.view.RefreshBrowser();
            }
        }

        /// <summary>
        /// Auto layout lets the runtime choose the field order.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct GridScope
        {
            public Grid grid;
        }
    }
}
