/*
 * Builds the DJ panel's jingle and commercial rows in code and wires each row's play, stop and
 * remove buttons to the shared jingle, commercial and engine services. Jingle rows also get an
 * inline settings strip that saves mode and schedule and then swaps the row's schedule badge. It
 * also drives an A/B deck loop, set by IN/OUT or by bar length and enforced by a 50 ms
 * DispatcherTimer. Last is an effect carousel whose per-effect knob values live in _fxParams and
 * whose on/off state lives in _activeFX. Play toggles share _currentJinglePath and the
 * _jinglePlayButtons map, keyed by clip path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using StreamBoss.Services;

namespace StreamBoss.Views.RadioDJ
{
    public partial class RadioDJView : UserControl
    {
        private void BtnDJComercialAdd_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title  = "Agregar Spot / Comercial",
                Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg;*.flac|Todos|*.*",
            };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog, which
            // returns false or null, exits without adding anything.
            if (dlg.ShowDialog() != true) return;
            // AddSpot reports failure through the tuple instead of throwing. A null error message
            // falls back to the generic warning text.
            var (ok, error) = CommercialsSchedulerService.Instance.AddSpot(dlg.FileName);
            if (!ok) MessageBox.Show(error ?? "No se pudo agregar el spot.",
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RenderDJJingles()
        {
            // Both the visual rows and the path-to-button map are cleared before rebuilding, so
            // the map holds only buttons for rows that currently exist.
            DJJinglesList.Children.Clear();
            _jinglePlayButtons.Clear();
            var jingles = JinglesCommercialsService.Instance.Jingles;
            TxtDJJinglesVacio.Visibility = jingles.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Pairs each clip with its position in the service's list. That index is captured by
            // the row and later passed to RemoveJingle.
            foreach (var (clip, idx) in jingles.Select((c, i) => (c, i)))
                DJJinglesList.Children.Add(BuildDJClipRow(clip, idx, isJingle: true));
        }

        // ── Comerciales panel ─────────────────────────────────────────────

        private void RenderDJComerciales()
        {
            DJComercialList.Children.Clear();
            // The index is attached before filtering, so idx stays the clip's position in the full
            // Comerciales list. If item 0 has Target "TV", the first visible row carries idx 1.
            // The comparison is exact and case-sensitive.
            var spots = JinglesCommercialsService.Instance.Comerciales
                .Select((c, i) => (c, i))
                .Where(t => t.c.Target != "TV")
                .ToList();
            // The empty-state text appears whenever no non-TV spots remain, even if TV-targeted
            // spots exist.
            TxtDJComercialesVacio.Visibility = spots.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;

            foreach (var (clip, idx) in spots)
                DJComercialList.Children.Add(BuildDJClipRow(clip, idx, isJingle: false));
        }

        private Border BuildDJClipRow(MediaClip clip, int idx, bool isJingle)
        {
            var outerBorder = new Border
            {
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 6),
                Background      = new SolidColorBrush(Color.FromRgb(22, 22, 42)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(40, 24, 80)),
                BorderThickness = new Thickness(1),
            };

            var layout = new StackPanel();
            var row = new Grid { Margin = new Thickness(8, 7, 8, 7) };
            // The three columns hold the play button (26), the stretching title area and the
            // remove button (26).
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });

            // Play button — toggle play / stop
            var playBtn = new Button
            {
                Content    = "▶",
                Width      = 24, Height = 24,
                FontSize   = 11,
                Background = new SolidColorBrush(Color.FromArgb(40, 124, 58, 237)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(80, 124, 58, 237)),
                BorderThickness = new Thickness(1),
                Foreground = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
                ToolTip    = isJingle ? "Tocar / Parar" : "Tocar ahora",
            };

            if (isJingle)
            {
                // Keyed by path, so two rows with the same path leave only the last built button
                // in the map.
                _jinglePlayButtons[clip.Path] = playBtn;
                playBtn.Click += (_, _) =>
                {
                    // This acts as a toggle. It stops only when a jingle is playing and the last
                    // path started from this view matches this row, compared case-insensitively.
                    // Otherwise it starts this clip with the Duck/Solo mode from its saved
                    // schedule.
                    if (RadioEngineService.Instance.IsJinglePlaying
                        && string.Equals(_currentJinglePath, clip.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        RadioEngineService.Instance.StopJingle();
                    }
                    else
                    {
                        JingleScheduleInfo sched = JinglesCommercialsService.Instance.GetSchedule(clip.Path);
                        // The path is recorded before PlayJingle, so the next click on this row
                        // can recognise it as the one playing.
                        _currentJinglePath = clip.Path;
                        RadioEngineService.Instance.PlayJingle(clip.Path, sched.Mode);
                    }
                };
            }
            else
            {
                // Commercial rows register in the same path map and reuse the jingle-playing flag
                // and _currentJinglePath for their toggle. Stopping goes through the scheduler
                // instead of the engine.
                _jinglePlayButtons[clip.Path] = playBtn;
                playBtn.Click += (_, _) =>
                {
                    if (RadioEngineService.Instance.IsJinglePlaying
                        && string.Equals(_currentJinglePath, clip.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        CommercialsSchedulerService.Instance.StopCurrent();
                    }
                    else
                    {
                        // The spot is found by exact, case-sensitive path equality. If none
                        // matches, the click does nothing and _currentJinglePath keeps its
                        // previous value.
                        var spot = CommercialsSchedulerService.Instance.Spots
                            .FirstOrDefault(s => s.Path == clip.Path);
                        if (spot is null) return;
                        _currentJinglePath = clip.Path;
                        CommercialsSchedulerService.Instance.PlayNow(spot);
                    }
                };
            }
            Grid.SetColumn(playBtn, 0);
            row.Children.Add(playBtn);

            // Clip info
            var titlePanel = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var titleText = new TextBlock
            {
                Text = clip.Title,
                Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 248)),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titlePanel.Children.Add(titleText);

            // The badge becomes the title panel's second child. The save handler in
            // BuildJingleSettingsPanel depends on it sitting at index 1.
            if (isJingle)
            {
                var sched      = JinglesCommercialsService.Instance.GetSchedule(clip.Path);
                var badge      = BuildScheduleBadge(sched);
                titlePanel.Children.Add(badge);
            }

            Grid.SetColumn(titlePanel, 1);
            row.Children.Add(titlePanel);

            // Remove
            var removeBtn = new Button
            {
                Content = "✕", Width = 22, Height = 22, FontSize = 9,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromArgb(100, 160, 160, 192)),
                ToolTip = "Eliminar", VerticalAlignment = VerticalAlignment.Center,
            };
            // Jingles are removed by the index captured when the row was built, so this relies on
            // the list being re-rendered after every change. Commercials are looked up by path at
            // click time instead.
            removeBtn.Click += (_, _) =>
            {
                if (isJingle) JinglesCommercialsService.Instance.RemoveJingle(idx);
                else
                {
                    var spot = CommercialsSchedulerService.Instance.Spots
                        .FirstOrDefault(s => s.Path == clip.Path);
                    if (spot is not null) CommercialsSchedulerService.Instance.RemoveSpot(spot);
                }
            };
            Grid.SetColumn(removeBtn, 2);
            row.Children.Add(removeBtn);

            layout.Children.Add(row);

            // For DJ Jingles: Duck/Solo and schedule settings row
            if (isJingle)
            {
                // The title panel is handed over so that saving new settings can replace the badge
                // in this same row.
                var settingsRow = BuildJingleSettingsPanel(clip.Path, titlePanel);
                layout.Children.Add(settingsRow);
            }

            outerBorder.Child = layout;
            return outerBorder;
        }

        private static Border BuildScheduleBadge(JingleScheduleInfo sched)
        {
            string   text;
            bool     isActive;
            // For example, EveryNSongs with ScheduleValue 3 gives "⏰ c/3 canciones". Any other
            // type falls back to "Sin programar".
            text     = sched.ScheduleType switch
            {
                JingleScheduleType.EveryNSongs    => $"⏰ c/{sched.ScheduleValue} canciones",
                JingleScheduleType.EveryNMinutes  => $"⏰ c/{sched.ScheduleValue} minutos",
                _                                  => "Sin programar",
            };
            // Only None counts as inactive. Inactive badges get the grey translucent brushes and
            // active ones the violet brushes.
            isActive = sched.ScheduleType != JingleScheduleType.None;

            return new Border
            {
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 1, 5, 1),
                Margin          = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background      = isActive
                    ? new SolidColorBrush(Color.FromArgb(50, 124, 58, 237))
                    : new SolidColorBrush(Color.FromArgb(20, 160, 160, 160)),
                Child = new TextBlock
                {
                    Text      = text,
                    FontSize  = 9,
                    Foreground = isActive
                        ? new SolidColorBrush(Color.FromRgb(170, 136, 255))
                        : new SolidColorBrush(Color.FromArgb(120, 160, 160, 160)),
                },
            };
        }

        /// <summary>
        /// Inline settings panel below a jingle row: Duck/Solo toggle + schedule controls.
        /// Changes are persisted when the save button is clicked.
        /// </summary>
        private Border BuildJingleSettingsPanel(string path, StackPanel? titlePanelForBadgeRefresh = null)
        {
            // The saved schedule seeds the initial state of every control below. Edits stay local
            // until Guardar is pressed.
            var sched = JinglesCommercialsService.Instance.GetSchedule(path);

            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(12, 12, 28)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(40, 24, 80)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding         = new Thickness(10, 7, 10, 7),
            };

            var grid = new Grid();
            // Seven columns: mode label, mode combo (100), schedule label, number box (40),
            // schedule-type combo (110), an empty star spacer that pushes the save button right,
            // and the save button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Mode label
            var modeLbl = ClipLabel("Modo:");
            Grid.SetColumn(modeLbl, 0); grid.Children.Add(modeLbl);

            // Mode combo
            var cboMode = new ComboBox { FontSize = 10, Margin = new Thickness(4, 0, 12, 0), SelectedIndex = sched.Mode == JingleMode.Duck ? 0 : 1 };
            cboMode.Items.Add("Duck — bajar volumen");
            cboMode.Items.Add("Solo — pausar decks");
            Grid.SetColumn(cboMode, 1); grid.Children.Add(cboMode);

            // Schedule label
            var schedLbl = ClipLabel("Cada:");
            Grid.SetColumn(schedLbl, 2); grid.Children.Add(schedLbl);

            // Numeric value
            var txtN = new TextBox
            {
                FontSize = 10, Margin = new Thickness(4, 0, 4, 0),
                Text     = sched.ScheduleValue.ToString(),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(3, 2, 3, 2),
            };
            Grid.SetColumn(txtN, 3); grid.Children.Add(txtN);

            // Schedule type combo
            var cboSched = new ComboBox { FontSize = 10, Margin = new Thickness(4, 0, 0, 0), SelectedIndex = (int)sched.ScheduleType };
            cboSched.Items.Add("— sin programar —");
            cboSched.Items.Add("canciones");
            cboSched.Items.Add("minutos");
            Grid.SetColumn(cboSched, 4); grid.Children.Add(cboSched);

            // Apply button (save across all settings at once)
            var btnSave = new Button
            {
                Content    = "Guardar",
                FontSize   = 10,
                Padding    = new Thickness(10, 3, 10, 3),
                Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            btnSave.Click += (_, _) =>
            {
                // Index 0 maps to Duck, and anything else, including no selection (-1), maps to
                // Solo.
                JingleMode mode           = cboMode.SelectedIndex == 0 ? JingleMode.Duck : JingleMode.Solo;
                // The clamp keeps the cast within the three listed choices. A selection of -1
                // becomes 0, the unscheduled type.
                JingleScheduleType schedType = (JingleScheduleType)Math.Clamp(cboSched.SelectedIndex, 0, 2);
                // A failed parse leaves value at 0, and the Max raises it to 1. So "abc" or "-5"
                // saves 1, while "15" saves 15.
                int.TryParse(txtN.Text.Trim(), out int value);
                value = Math.Max(1, value);
                var updated = new JingleScheduleInfo { Mode = mode, ScheduleType = schedType, ScheduleValue = value };
                JinglesCommercialsService.Instance.SetSchedule(path, updated);

                // Refresh badge in title panel
                if (titlePanelForBadgeRefresh is not null
                    && titlePanelForBadgeRefresh.Children.Count >= 2
                    && titlePanelForBadgeRefresh.Children[1] is Border)
                {
                    var newBadge = BuildScheduleBadge(updated);
                    titlePanelForBadgeRefresh.Children.RemoveAt(1);
                    titlePanelForBadgeRefresh.Children.Add(newBadge);
                }

                // Passes the confirmation text, the normal label and a two-second span to
                // FlashButtonText after the save.
                FlashButtonText(btnSave, "✓ Guardado", "Guardar", TimeSpan.FromSeconds(2));
            };
            Grid.SetColumn(btnSave, 6); grid.Children.Add(btnSave);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// This shared muted label style is used for the "Modo:" and "Cada:" captions.
        /// </summary>
        private static TextBlock ClipLabel(string text) => new()
        {
            Text       = text,
            Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 160)),
            FontSize   = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 4, 0),
        };


        private void BtnLoopDeck_Click(object sender, RoutedEventArgs e)
        {
            // The deck letter comes from the button's Tag. Buttons without a string Tag are
            // ignored.
            if (sender is not Button btn || btn.Tag is not string letter) return;
            _loopDeck = letter;
            // Switching decks discards both loop points and stops any running loop timer, so a
            // loop never carries over to the other deck.
            _loopIn = _loopOut = null;
            _loopActive = false;
            StopLoopTimer();
            TxtLoopStatus.Text = "Deck " + letter + " — Sin loop";
            // TryFindResource yields null for a missing key, and the cast then leaves the button
            // with no explicit style.
            BtnLoopDeckA.Style = letter == "A"
                ? TryFindResource("BtnPrimary") as Style
                : TryFindResource("BtnGhost") as Style;
            BtnLoopDeckB.Style = letter == "B"
                ? TryFindResource("BtnPrimary") as Style
                : TryFindResource("BtnGhost") as Style;
        }

        private void BtnLoopIn_Click(object sender, RoutedEventArgs e)
        {
            var deck = _loopDeck == "A" ? _deckA : _deckB;
            // A deck with zero duration ends the handler, so points are set only against a deck
            // that reports a length.
            if (deck.Duration == TimeSpan.Zero) return;
            // Setting IN keeps any earlier OUT point unchanged.
            _loopIn = deck.Position;
            TxtLoopStatus.Text = "IN: " + FormatTime(_loopIn.Value) + "  OUT: " + (_loopOut.HasValue ? FormatTime(_loopOut.Value) : "—");
        }

        private void BtnLoopOut_Click(object sender, RoutedEventArgs e)
        {
            var deck = _loopDeck == "A" ? _deckA : _deckB;
            // OUT requires an IN point first.
            if (deck.Duration == TimeSpan.Zero || !_loopIn.HasValue) return;
            _loopOut = deck.Position;
            // An OUT at or before IN is discarded silently. For example, IN at 12 s and OUT at 10
            // s clears OUT and leaves the status text unchanged.
            if (_loopOut <= _loopIn) { _loopOut = null; return; }
            TxtLoopStatus.Text = "IN: " + FormatTime(_loopIn.Value) + "  OUT: " + FormatTime(_loopOut.Value);
        }

        private void TglLoop_Click(object sender, RoutedEventArgs e)
        {
            // The toggle does nothing until both points exist.
            if (!_loopIn.HasValue || !_loopOut.HasValue) return;
            _loopActive = !_loopActive;
            TglLoop.FontWeight = _loopActive ? FontWeights.Bold : FontWeights.Normal;
            TglLoop.Foreground = _loopActive
                ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
                : GetBrush("BrTextMuted");
            if (_loopActive)
            {
                // The deck is polled 20 times per second. Playback can therefore run past OUT by
                // up to roughly one tick before it is seeked back to IN.
                _loopTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                _loopTimer.Tick += (_, _) =>
                {
                    // The tick stops its own timer once the loop is switched off or its points are
                    // cleared, for example by BtnLoopDeck_Click.
                    if (!_loopActive || !_loopIn.HasValue || !_loopOut.HasValue) { StopLoopTimer(); return; }
                    var deck = _loopDeck == "A" ? _deckA : _deckB;
                    if (deck.Position >= _loopOut.Value)
                        deck.Seek(_loopIn.Value);
                };
                _loopTimer.Start();
            }
            else
                StopLoopTimer();
        }

        private void BtnLoopLen_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is parsed with the invariant culture, so "0.5" works in any locale. It is
            // used as a count of 4-beat bars.
            if (sender is not Button btn || !double.TryParse(btn.Tag?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double beats)) return;
            var deck = _loopDeck == "A" ? _deckA : _deckB;
            if (deck.Duration == TimeSpan.Zero) return;
            // The BPM box is parsed with the current culture, and unparsable text falls back to
            // 120 BPM.
            double bpm = double.TryParse((_loopDeck == "A" ? TxtBpmA : TxtBpmB).Text, out double b) ? b : 120.0;
            // This is the length of one 4-beat bar. At 120 BPM, 60/120×4 gives 2 s, so a Tag of 2
            // sets a 4 s loop.
            double barSec = 60.0 / bpm * 4.0;
            _loopIn = deck.Position;
            _loopOut = _loopIn + TimeSpan.FromSeconds(barSec * beats);
            // OUT is capped at the track end. From 10 s on an 11 s deck at 120 BPM, a one-bar loop
            // would end at 12 s but is cut to 11 s. This handler only sets the points and does not
            // switch the loop on.
            if (_loopOut.Value > deck.Duration) _loopOut = deck.Duration;
            TxtLoopStatus.Text = $"{beats} compás — IN: {FormatTime(_loopIn.Value)}  OUT: {FormatTime(_loopOut.Value)}";
        }

        private void StopLoopTimer()
        {
            // Stopping and then dropping the reference ensures a later toggle creates a fresh
            // timer.
            _loopTimer?.Stop();
            _loopTimer = null;
        }


        /// <summary>
        /// Effects never adjusted report the default of depth 0.5, resonance 0.5 and full wet.
        /// </summary>
        private (float depth, float reso, float wet) GetFxParams(string tag)
            => _fxParams.TryGetValue(tag, out var v) ? v : (0.5f, 0.5f, 1.0f);

        private void RefreshFxCarousel()
        {
            string tag = FxTags[_fxIndex];
            TxtFxName.Text = tag;
            var (depth, reso, wet) = GetFxParams(tag);
            // Maps 0–1 onto a 270° knob sweep from -135° to +135°. So 0.5 points straight up (0°)
            // and 1.0 sits at +135°.
            RotFxDepth.Angle = (depth * 270) - 135;
            RotFxReso.Angle  = (reso  * 270) - 135;
            RotFxWet.Angle   = (wet   * 270) - 135;
            // The int cast truncates the percentage rather than rounding it.
            TxtFxDepth.Text  = $"{(int)(depth * 100)}%";
            TxtFxReso.Text   = $"{(int)(reso * 100)}%";
            TxtFxWet.Text    = $"{(int)(wet * 100)}%";
            // ON/OFF reflects only this view's _activeFX set, which BtnFxOn_Click keeps in step
            // with the engine.
            bool isOn = _activeFX.Contains(tag);
            BtnFxOn.Content    = isOn ? "ON" : "OFF";
            BtnFxOn.Foreground = isOn ? new SolidColorBrush(Color.FromRgb(124, 58, 237)) : GetBrush("BrTextMuted");
            BtnFxOn.FontWeight = isOn ? FontWeights.Bold : FontWeights.Normal;
        }

        // Perillas DEPTH / RESO / WET del efecto a la vista: rueda del ratón, pasos de 5 %.
        private void FxKnob_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The knob's Tag names the parameter. Elements without a string Tag are ignored.
            if (sender is not FrameworkElement { Tag: string param }) return;
            string tag = FxTags[_fxIndex];
            var (depth, reso, wet) = GetFxParams(tag);
            // Only the sign of Delta is used, so each wheel event moves the value by exactly one
            // 5% step, whatever its magnitude.
            float step = e.Delta > 0 ? 0.05f : -0.05f;
            var engine = RadioEngineService.Instance;
            switch (param)
            {
                // Each case clamps to 0–1 before sending only that parameter to the engine. An
                // unknown Tag changes nothing but still stores the current values.
                case "DEPTH": depth = Math.Clamp(depth + step, 0f, 1f); engine.SetEffectDepth(tag, depth);    break;
                case "RESO":  reso  = Math.Clamp(reso  + step, 0f, 1f); engine.SetEffectResonance(tag, reso); break;
                case "WET":   wet   = Math.Clamp(wet   + step, 0f, 1f); engine.SetEffectDryWet(tag, wet);     break;
            }
            // Values are stored per effect tag, so rotating the carousel back to an effect shows
            // the values last set for it.
            _fxParams[tag] = (depth, reso, wet);
            RefreshFxCarousel();
            // Marking the event handled stops the wheel from also reaching parent handlers such as
            // a scrolling container.
            e.Handled = true;
        }

        /// <summary>
        /// Adding the array length keeps the left operand non-negative, because C# % can return
        /// negative values. Stepping back from index 0 wraps to the last effect.
        /// </summary>
        private void BtnFxPrev_Click(object sender, RoutedEventArgs e) { _fxIndex = (_fxIndex - 1 + FxTags.Length) % FxTags.Length; RefreshFxCarousel(); }
        private void BtnFxNext_Click(object sender, RoutedEventArgs e) { _fxIndex = (_fxIndex + 1) % FxTags.Length; RefreshFxCarousel(); }

        private void BtnFxOn_Click(object sender, RoutedEventArgs e)
        {
            string tag = FxTags[_fxIndex];
            // The new state is the inverse of the local set's membership. The engine is told the
            // result, and the carousel is redrawn from the updated set.
            bool enable = !_activeFX.Contains(tag);
            if (enable) _activeFX.Add(tag); else _activeFX.Remove(tag);
            RadioEngineService.Instance.SetEffectEnabled(tag, enable);
            RefreshFxCarousel();
        }
    }
}
