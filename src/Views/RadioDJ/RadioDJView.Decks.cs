/*
 * Builds and drives the deck side of the RadioDJ view. It creates playlist cards and track rows in
 * code, and wires their buttons to load tracks onto deck "A" or "B" through
 * RadioEngineService.Instance. It also handles BPM sync, tap tempo, hot cues via mouse and
 * keyboard, seek sliders, monitor gain, the crossfader, pad tabs and jingles. Most handlers take
 * the deck letter and choose the matching per-deck field (_deckA/_deckB, _cueA/_cueB,
 * _tapTimesA/_tapTimesB). The seek flags and the crossfader guard flag keep code-driven value
 * changes from being handled as user input.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StreamBoss.Services;
using MediaColor = System.Windows.Media.Color;

namespace StreamBoss.Views.RadioDJ;

public partial class RadioDJView : UserControl
{
    // ── Tarjeta de lista en sidebar ───────────────────────────────────────

    private Border BuildListaCard(Models.Playlist pl, int index)
    {
        // Border colours for unselected cards, picked by index modulo the array length so the
        // palette repeats; for example index 7 gives 7 % 5 = 2, the third entry.
        var cardColor = new[] {
            "#447C3AED",
            "#44F97316",
            "#4422C55E",
            "#44EF4444",
            "#443B82F6"
        };
        // The selection is remembered by playlist Id, so a rebuilt card list still highlights the
        // card whose Id matches _selectedListaId.
        bool isSelected = _selectedListaId == pl.Id;
        // Only non-video items count as songs; the same filter decides whether the A/B buttons are
        // enabled.
        int  trackCount = pl.Items.Count(i => !i.IsVideo);

        var nameTb = new TextBlock
        {
            Text       = pl.Name,
            FontSize   = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrush("BrText")
        };
        // Spanish plural: 1 gives "1 canción", while 0 or 3 give "0 canciones" or "3 canciones".
        var countTb = new TextBlock
        {
            Text       = $"{trackCount} canción{(trackCount != 1 ? "es" : "")}",
            FontSize   = 10,
            Foreground = GetBrush("BrTextMuted"),
            Margin     = new System.Windows.Thickness(0, 2, 0, 0)
        };

        // Fila de botones A / B
        var btnA = new Button
        {
            Content     = "▶ A",
            FontSize    = 9,
            Padding     = new System.Windows.Thickness(6, 3, 6, 3),
            Margin      = new System.Windows.Thickness(0, 5, 3, 0),
            Background  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 124, 58, 237)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 124, 58, 237)),
            BorderThickness = new System.Windows.Thickness(1),
            Foreground  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 139, 250)),
            Cursor      = System.Windows.Input.Cursors.Hand,
            ToolTip     = "Reproducir playlist completa en Deck A con AutoDJ",
            IsEnabled   = trackCount > 0
        };
        // The Click is marked handled, then the whole playlist is sent to deck A with AutoDJ.
        btnA.Click += (_, e) => { e.Handled = true; QueuePlaylistToDeck(pl, "A"); };

        var btnB = new Button
        {
            Content     = "▶ B",
            FontSize    = 9,
            Padding     = new System.Windows.Thickness(6, 3, 6, 3),
            Margin      = new System.Windows.Thickness(0, 5, 0, 0),
            Background  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 249, 115, 22)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 249, 115, 22)),
            BorderThickness = new System.Windows.Thickness(1),
            Foreground  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 186, 116)),
            Cursor      = System.Windows.Input.Cursors.Hand,
            ToolTip     = "Reproducir playlist completa en Deck B con AutoDJ",
            IsEnabled   = trackCount > 0
        };
        // Same as deck A's button but targets deck B.
        btnB.Click += (_, e) => { e.Handled = true; QueuePlaylistToDeck(pl, "B"); };

        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin      = new System.Windows.Thickness(0, 2, 0, 0)
        };
        btnPanel.Children.Add(btnA);
        btnPanel.Children.Add(btnB);

        var innerPanel = new StackPanel();
        innerPanel.Children.Add(nameTb);
        innerPanel.Children.Add(countTb);
        innerPanel.Children.Add(btnPanel);

        // The card is a Border whose Tag holds the playlist; SelectLista later reads that Tag to
        // decide which card to restyle as selected.
        var border = new Border
        {
            CornerRadius    = new CornerRadius(8),
            Padding         = new System.Windows.Thickness(14, 10, 14, 10),
            Margin          = new System.Windows.Thickness(0, 0, 10, 0),
            Cursor          = Cursors.Hand,
            Background      = isSelected
                ? new SolidColorBrush(MediaColor.FromArgb(60, 124, 58, 237))
                : new SolidColorBrush(MediaColor.FromArgb(30, 18, 18, 48)),
            BorderBrush     = isSelected
                ? new SolidColorBrush(MediaColor.FromRgb(124, 58, 237))
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(cardColor[index % cardColor.Length]),
            BorderThickness = new System.Windows.Thickness(isSelected ? 2 : 1),
            Child           = innerPanel,
            Tag             = pl
        };

        // A left-button release anywhere on the card selects the playlist and fills the track
        // panel.
        border.MouseLeftButtonUp += (_, _) => SelectLista(pl);

        return border;
    }

    /// <param name="deck">"A" o "B"</param>
    private void QueuePlaylistToDeck(Models.Playlist pl, string deck)
    {
        // Videos and items whose file no longer exists on disk are dropped. For example, 5 audio
        // items with one missing file leave 4 tracks.
        var tracks = pl.Items
            .Where(i => !i.IsVideo && System.IO.File.Exists(i.FilePath))
            .ToList();

        // With no playable track the deck, AutoDJ and UI are left untouched.
        if (tracks.Count == 0) return;

        // The first track is loaded on the chosen deck. The remaining tracks go to AutoDJ further
        // down, so AutoDJ continues after the first one.
        var eng = RadioEngineService.Instance;

        // Cargar primera pista en el deck
        eng.LoadDeck(deck, tracks[0].FilePath);

        // Auto-play in the loaded deck
        var audio = deck == "A" ? _deckA : _deckB;
        // The play icon and the position timer are picked for the same deck as the player, so the
        // UI shows it as playing right after Play.
        var icon  = deck == "A" ? IcoPlayA : IcoPlayB;
        var timer = deck == "A" ? _timerA  : _timerB;
        // Playback starts, the icon switches to pause, and the deck's timer begins ticking.
        audio.Play();
        icon.Text = "⏸";
        timer.Start();

        // Seleccionar la lista en el combo y habilitar AutoDJ
        CboAutoDJPlaylist.SelectedItem = CboAutoDJPlaylist.Items.OfType<Models.Playlist>()
            .FirstOrDefault(p => p.Id == pl.Id);

        // The crossfade length in whole seconds comes from the slider; if the slider is null, 8 is
        // used, and fractions are truncated (for example 6.7 gives 6).
        int sec = (int)(SliderCrossfade?.Value ?? 8);
        // Skip(1) leaves out the track already loaded. With 4 tracks, 3 are queued to follow on
        // the same deck.
        eng.AutoDJ.Enable(tracks.Skip(1), deck, sec);
        // The toggle and label are set directly to reflect the AutoDJ state enabled just above.
        ToggleAutoDJ.IsChecked              = true;
        TxtAutoDJState.Text                 = "Activado";
        TxtAutoDJState.Foreground           = new SolidColorBrush(MediaColor.FromRgb(34, 197, 94));
    }

    /// <summary>
    /// Stores the new selection, restyles every card Border in ListasContainer, then shows the
    /// playlist's tracks.
    /// </summary>
    private void SelectLista(Models.Playlist pl)
    {
        // Remembered so that BuildListaCard highlights this playlist when cards are built again.
        _selectedListaId = pl.Id;

        // Actualizar el estado visual de las tarjetas
        foreach (var child in ListasContainer.Children.OfType<Border>())
        {
            // A card counts as selected only if its Tag is a Playlist with the same Id.
            bool isSel = child.Tag is Models.Playlist p && p.Id == pl.Id;
            child.Background = new SolidColorBrush(isSel
                ? MediaColor.FromArgb(60, 124, 58, 237)
                : MediaColor.FromArgb(30, 18, 18, 48));
            // Non-selected cards keep whatever brush their border has at this point.
            child.BorderBrush = isSel
                ? new SolidColorBrush(MediaColor.FromRgb(124, 58, 237))
                : child.BorderBrush; // mantener el borde de color original
            child.BorderThickness = new System.Windows.Thickness(isSel ? 2 : 1);
        }

        // Rellenar panel de pistas
        RenderListaTracks(pl);
    }

    /// <summary>
    /// Fills the track panel with one row per audio item. Rows for missing files are still listed,
    /// but BuildTrackRow dims them and disables their buttons.
    /// </summary>
    private void RenderListaTracks(Models.Playlist pl)
    {
        // Rows from any earlier playlist are removed first so that lists don't stack.
        ListaTrackContainer.Children.Clear();
        TxtListaSeleccionada.Text = pl.Name;

        var tracks = pl.Items.Where(i => !i.IsVideo).ToList();
        // Spanish plural again: "1 pista" but "2 pistas" or "0 pistas".
        TxtListaCount.Text = $"{tracks.Count} pista{(tracks.Count != 1 ? "s" : "")}";
        // The panel is made visible even when the list is empty, so the message below can be seen.
        BorderListaTracks.Visibility = System.Windows.Visibility.Visible;

        if (tracks.Count == 0)
        {
            ListaTrackContainer.Children.Add(new TextBlock
            {
                Text       = "Esta lista no tiene pistas de audio.",
                Foreground = GetBrush("BrTextMuted"),
                FontSize   = 11,
                Margin     = new System.Windows.Thickness(10, 6, 10, 6)
            });
            return;
        }

        foreach (var item in tracks)
        {
            // File existence is checked per item each time the panel is rendered.
            bool exists = System.IO.File.Exists(item.FilePath);
            ListaTrackContainer.Children.Add(BuildTrackRow(item, exists));
        }
    }

    /// <summary>
    /// Builds a four-column row: the title takes the remaining width, and duration and the two load
    /// buttons size to their content.
    /// </summary>
    private FrameworkElement BuildTrackRow(Models.PlaylistItem item, bool exists)
    {
        // Blank or whitespace titles fall back to the file name without its extension; for example
        // "C:\music\intro.mp3" shows "intro".
        string title = !string.IsNullOrWhiteSpace(item.Title)
            ? item.Title
            : System.IO.Path.GetFileNameWithoutExtension(item.FilePath);

        var row = new Grid { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Título de la pista
        var tbTitle = new TextBlock
        {
            Text                = title,
            FontSize            = 11,
            Foreground          = exists ? GetBrush("BrText") : GetBrush("BrTextMuted"),
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            Margin              = new System.Windows.Thickness(8, 0, 6, 0),
            TextTrimming        = System.Windows.TextTrimming.CharacterEllipsis
        };
        // A missing file is shown struck through as well as in the muted colour.
        if (!exists)
            tbTitle.TextDecorations = System.Windows.TextDecorations.Strikethrough;

        // Duración
        var tbDur = new TextBlock
        {
            Text              = item.DurationDisplay,
            FontSize          = 10,
            Foreground        = GetBrush("BrTextMuted"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin            = new System.Windows.Thickness(0, 0, 6, 0)
        };

        // Botón → A
        var btnA = new Button
        {
            Content   = "→A",
            FontSize  = 10,
            Padding   = new System.Windows.Thickness(7, 3, 7, 3),
            Margin    = new System.Windows.Thickness(2, 1, 2, 1),
            Style     = TryFindResource("BtnGhost") as System.Windows.Style,
            Foreground = GetBrush("BrAccentLt"),
            IsEnabled = exists,
            ToolTip   = "Cargar en Deck A"
        };
        // The path is copied into a local that the click handler captures, so the handler uses the
        // path the row was built with.
        string pathA = item.FilePath;
        btnA.Click += (_, _) =>
        {
            // This button only loads the file on deck A. It does not start playback or touch
            // AutoDJ, unlike QueuePlaylistToDeck.
            RadioEngineService.Instance.LoadDeck("A", pathA);
        };

        // Botón → B
        var btnB = new Button
        {
            Content   = "→B",
            FontSize  = 10,
            Padding   = new System.Windows.Thickness(7, 3, 7, 3),
            Margin    = new System.Windows.Thickness(2, 1, 2, 1),
            Style     = TryFindResource("BtnGhost") as System.Windows.Style,
            Foreground = GetBrush("BrOrangeLt"),
            IsEnabled = exists,
            ToolTip   = "Cargar en Deck B"
        };
        string pathB = item.FilePath;
        btnB.Click += (_, _) =>
        {
            // Loads on deck B only, with no auto-play.
            RadioEngineService.Instance.LoadDeck("B", pathB);
        };

        // The column indexes here must match the four ColumnDefinitions added above.
        Grid.SetColumn(tbTitle, 0);
        Grid.SetColumn(tbDur,   1);
        Grid.SetColumn(btnA,    2);
        Grid.SetColumn(btnB,    3);

        row.Children.Add(tbTitle);
        row.Children.Add(tbDur);
        row.Children.Add(btnA);
        row.Children.Add(btnB);

        // The row is wrapped in a Border that gives it a faint translucent white background and
        // rounded corners.
        return new Border
        {
            Child           = row,
            Background      = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(15, 255, 255, 255)),
            CornerRadius    = new System.Windows.CornerRadius(4),
            Margin          = new System.Windows.Thickness(4, 2, 4, 2),
            Padding         = new System.Windows.Thickness(0, 3, 4, 3)
        };
    }

    // ── Sync de BPM ────────────────────────────────────────────────────────

    private void BtnSyncA_Click(object sender, System.Windows.RoutedEventArgs e) => SyncDeck("A");
    private void BtnSyncB_Click(object sender, System.Windows.RoutedEventArgs e) => SyncDeck("B");

    /// <summary>
    /// Matches this deck's tempo to the other deck by setting its PitchRate to the ratio of the two
    /// BPMs, then flashes the result on the SYNC button.
    /// </summary>
    private void SyncDeck(string deck)
    {
        var eng     = RadioEngineService.Instance;
        var btnSync = deck == "A" ? BtnSyncA : BtnSyncB;
        var audio   = deck == "A" ? _deckA : _deckB;
        // The BPM strings come from the engine's per-deck metadata, which RegisterTap also writes.
        var meta    = deck == "A" ? eng.MetaA : eng.MetaB;
        var other   = deck == "A" ? eng.MetaB : eng.MetaA;

        string resultLabel;

        // Verificar si ambos decks tienen BPM
        if (double.TryParse(meta.Bpm, out double bpmSrc) && bpmSrc > 0 &&
            double.TryParse(other.Bpm, out double bpmRef) && bpmRef > 0)
        {
            // Both BPMs must parse and be positive. The ratio is clamped to ±20%: source 120 and
            // reference 126 give 1.05, while reference 150 gives 1.25, clamped to 1.20.
            double ratio = Math.Clamp(bpmRef / bpmSrc, 0.80, 1.20);
            audio.PitchRate = (float)ratio;
            var slider = deck == "A" ? SliderPitchA : SliderPitchB;
            // The pitch slider shows the ratio as a percent offset, so 1.05 becomes 5; it is also
            // clamped to the slider's own range.
            slider.Value = Math.Clamp((ratio - 1.0) * 100.0, slider.Minimum, slider.Maximum);
            resultLabel = "✓ SYNC";
        }
        else
        {
            // If either deck lacks a usable BPM, the pitch is left as it was and the button
            // briefly shows "BPM ?".
            resultLabel = "BPM ?";
        }

        // The result text shows for 2 seconds, then the button reads "SYNC" again.
        FlashButtonText(btnSync, resultLabel, "SYNC", TimeSpan.FromSeconds(2));
    }

    // ── Tap Tempo ─────────────────────────────────────────────────────────

    private void TapTempoA_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => RegisterTap("A");
    private void TapTempoB_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => RegisterTap("B");

    /// <summary>
    /// Estimates BPM from the last taps on a deck and writes it to both the BPM label and the
    /// engine metadata, so SyncDeck can use it.
    /// </summary>
    private void RegisterTap(string deck)
    {
        var taps = deck == "A" ? _tapTimesA : _tapTimesB;
        var now  = DateTime.UtcNow;

        // Resetear si los taps son muy separados (>2 s)
        if (taps.Count > 0 && (now - taps[^1]).TotalSeconds > 2.0)
            taps.Clear();

        taps.Add(now);
        // At most 8 taps are kept, so the average covers up to 7 intervals. At least 2 taps are
        // needed before any BPM is shown.
        if (taps.Count > 8) taps.RemoveAt(0);
        if (taps.Count < 2) return;

        // BPM promedio de intervalos
        double totalSec = 0;
        for (int i = 1; i < taps.Count; i++)
            totalSec += (taps[i] - taps[i - 1]).TotalSeconds;

        // The BPM comes from the mean interval; taps 0.5 s apart give 60 / 0.5 = 120.0.
        double avgSec = totalSec / (taps.Count - 1);
        // A mean interval under 0.05 s (above 1200 BPM) is ignored, which leaves the previous
        // value in place.
        if (avgSec < 0.05) return;

        string bpm  = (60.0 / avgSec).ToString("0.0");
        var txt     = deck == "A" ? TxtBpmA : TxtBpmB;
        var meta    = deck == "A" ? RadioEngineService.Instance.MetaA
                                  : RadioEngineService.Instance.MetaB;
        txt.Text    = bpm;
        meta.Bpm    = bpm;
    }

    // ── Deck A ───────────────────────────────────────────────────────────
    private void BtnPlayA_Click(object sender,   System.Windows.RoutedEventArgs e) => TogglePlay("A");
    private void BtnStopA_Click(object sender,   System.Windows.RoutedEventArgs e) => StopDeck("A");
    private void BtnRewA_Click (object sender,   System.Windows.RoutedEventArgs e) => SeekRelative("A", -10);
    private void BtnFwdA_Click (object sender,   System.Windows.RoutedEventArgs e) => SeekRelative("A",  10);

    /// <summary>
    /// The slider runs from 0 to 100 percent of the track length. It seeks only while the user is
    /// dragging (_seekingA), so timer-driven value updates don't cause seeks. For example, a 200 s
    /// track at 25 seeks to 50 s.
    /// </summary>
    private void SliderA_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_seekingA || _deckA.Duration == TimeSpan.Zero) return;
        _deckA.Seek(TimeSpan.FromSeconds(_deckA.Duration.TotalSeconds * e.NewValue / 100.0));
    }

    // ── Hot Cues ──────────────────────────────────────────────────────────

    private TimeSpan _cuePosBeforeClick;

    /// <summary>
    /// Hot-cue pads carry a Tag such as "A,3": the deck letter, then the cue index. Any first part
    /// other than "A" is treated as deck B.
    /// </summary>
    private void CueBtn_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Border btn || btn.Tag is not string tag) return;

        var parts = tag.Split(',');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int idx)) return;

        bool isA   = parts[0] == "A";
        var  audio = isA ? _deckA : _deckB;
        var  cues  = isA ? _cueA  : _cueB;

        // On a deck with nothing loaded (zero duration), the pad only flashes dim and the cue is
        // left unchanged.
        if (audio.Duration == TimeSpan.Zero)
        {
            FlashOpacity(btn, 0.3, TimeSpan.FromMilliseconds(150), 1.0);
            return;
        }

        // The first press of a double click already ran the single-click branch, which may have
        // jumped or stored a cue. The position saved then is restored here and stored as the cue.
        if (e.ClickCount >= 2)
        {
            // Doble clic: guardar posición actual como nuevo cue incondicionalmente
            var newPos = _cuePosBeforeClick;
            // Seeks back only if that first press moved the playhead.
            if (audio.Position != newPos)
            {
                audio.Seek(newPos);
                UpdateDeckDisplay(parts[0]);
            }
            cues[idx]  = newPos;
            SetCueBtnMarked(btn, newPos);
        }
        else
        {
            // Clic simple: saltar al cue (si existe) o guardar si no hay nada
            _cuePosBeforeClick = audio.Position;
            // An empty slot on a single click stores the current position instead of seeking.
            if (cues[idx] is TimeSpan tgt)
            {
                audio.Seek(tgt);
                UpdateDeckDisplay(parts[0]);
            }
            else
            {
                var pos   = audio.Position;
                cues[idx] = pos;
                SetCueBtnMarked(btn, pos);
            }
        }

        // Flash verde
        FlashOpacity(btn, 0.4, TimeSpan.FromMilliseconds(100), 1.0);
        // Marks the mouse event handled once the pad has acted.
        e.Handled = true;
    }

    // Teclado (ventana entera): Q…N tocan los pads de batería/sonidos; 1-8 saltan al hot cue
    // del Deck A y Shift+1-8 al del Deck B. No actúa mientras se escribe en un TextBox.
    private void OnHotCueKey(object sender, KeyEventArgs e)
    {
        // Ignored while a TextBox has focus, so typing doesn't trigger pads or cues. Ctrl or Alt
        // combinations are also ignored.
        if (Keyboard.FocusedElement is TextBox) return;
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return;

        // Drum pad keys are checked first; a matching key plays its sample and stops any further
        // handling.
        foreach (var (key, sample) in _drumPadKeys)
        {
            if (e.Key != key) continue;
            RadioEngineService.Instance.PlayOneShotStereo(MakeDrum(sample));
            e.Handled = true;
            return;
        }

        // The digit keys D1 to D8 map to cue slots 0 to 7; D0 (-1) and D9 (8) fall outside and are
        // ignored.
        int idx = e.Key - Key.D1;
        if (idx is < 0 or > 7) return;
        string deck = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? "B" : "A";
        // Shift selects deck B. An empty slot does nothing and leaves the key unhandled.
        if ((deck == "A" ? _cueA : _cueB)[idx] is not TimeSpan target) return;
        (deck == "A" ? _deckA : _deckB).Seek(target);
        UpdateDeckDisplay(deck);
        e.Handled = true;
    }

    /// <summary>
    /// Marks a pad as holding a cue: white 2px border, a tooltip with the time, and a small time
    /// label that is created on first use.
    /// </summary>
    private static void SetCueBtnMarked(Border btn, TimeSpan pos)
    {
        btn.BorderThickness = new System.Windows.Thickness(2);
        btn.BorderBrush     = Brushes.White;
        // The tooltip uses m:ss.f, so 75.4 s shows as "1:15.4".
        btn.ToolTip         = $"Hot Cue — {pos:m\\:ss\\.f}  (doble clic para mover)";
        if (btn.Child is not TextBlock tb)
        {
            tb = new TextBlock
            {
                FontSize            = 7,
                FontWeight          = System.Windows.FontWeights.Bold,
                Foreground          = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                Margin              = new System.Windows.Thickness(0, 0, 0, 2),
                IsHitTestVisible    = false
            };
            btn.Child = tb;
        }
        // The label shows whole minutes and two-digit seconds, so 75.4 s becomes "1:15".
        tb.Text = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2}";
    }

    // ── Deck B ───────────────────────────────────────────────────────────
    private void BtnLoadB_Click(object sender,    System.Windows.RoutedEventArgs e) => LoadDeck("B");
    private void BtnPlayB_Click(object sender,    System.Windows.RoutedEventArgs e) => TogglePlay("B");
    private void BtnStopB_Click(object sender,    System.Windows.RoutedEventArgs e) => StopDeck("B");
    private void BtnRewB_Click (object sender,    System.Windows.RoutedEventArgs e) => SeekRelative("B", -10);
    private void BtnFwdB_Click (object sender,    System.Windows.RoutedEventArgs e) => SeekRelative("B",  10);

    private void SliderB_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Deck B counterpart of the deck A seek handler, with the same percent mapping and drag
        // guard.
        if (!_seekingB || _deckB.Duration == TimeSpan.Zero) return;
        _deckB.Seek(TimeSpan.FromSeconds(_deckB.Duration.TotalSeconds * e.NewValue / 100.0));
    }

    // ── Slider seek state ─────────────────────────────────────────────────

    private void SliderA_SeekStart(object sender, System.Windows.Input.MouseButtonEventArgs e) => _seekingA = true;
    /// <summary>
    /// These flags are set on mouse down and cleared on mouse up. Only while set do the
    /// ValueChanged handlers seek.
    /// </summary>
    private void SliderA_SeekEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)   => _seekingA = false;
    private void SliderB_SeekStart(object sender, System.Windows.Input.MouseButtonEventArgs e) => _seekingB = true;
    private void SliderB_SeekEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)   => _seekingB = false;

    // ── Monitor gain ──────────────────────────────────────────────────────

    private void SliderMonitorGain_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider percent is converted to a gain factor; for example 75 becomes 0.75.
        RadioEngineService.Instance.MonitorGain = (float)(e.NewValue / 100.0);
        // The null check covers the handler running before the percent label exists.
        if (TxtMonitorGain != null)
            TxtMonitorGain.Text = $"{(int)e.NewValue}%";
    }

    // ── Crossfader ────────────────────────────────────────────────────────

    private void SliderXFader_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips changes caused by OnCrossfaderPositionChanged, so the engine's own updates aren't
        // written back to it.
        if (_updatingXFaderFromEngine) return;
        RadioEngineService.Instance.CrossfaderPosition = (float)(e.NewValue / 100.0);
    }

    /// <summary>
    /// Applies engine crossfader updates to the slider on the UI thread via Dispatcher.Invoke. The
    /// flag is raised around the assignment so SliderXFader_ValueChanged ignores it.
    /// </summary>
    private void OnCrossfaderPositionChanged(float position)
        => Dispatcher.Invoke(() =>
        {
            if (SliderXFader == null) return;
            _updatingXFaderFromEngine = true;
            // The engine uses 0 to 1 and the slider uses 0 to 100, so 0.5 becomes 50.
            SliderXFader.Value = position * 100;
            _updatingXFaderFromEngine = false;
        });

    // ── Pads Drums/Loops / Efectos carousel — tabs ────────────────────────

    private void PadTab_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button's Tag names the panel to show. All other panels collapse, so an unknown tag
        // hides every panel.
        if (sender is not Button btn || btn.Tag is not string tag) return;

        PanelPadDrums.Visibility     = tag == "PADS"       ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadLoops.Visibility     = tag == "LOOPS"      ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadEfectos.Visibility   = tag == "EFECTOS"    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadSamples.Visibility   = tag == "SAMPLES"    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadJingles.Visibility   = tag == "JINGLES"    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadComerciales.Visibility = tag == "COMERCIALES" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        PanelPadSonidos.Visibility     = tag == "SONIDOS"     ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        var accent = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(124, 58, 237));
        var muted  = GetBrush("BrTextMuted");
        // The clicked tab is shown bold in the accent colour and the others in the muted brush.
        foreach (var b2 in new[] { BtnTabPads, BtnTabLoops, BtnTabEfectos, BtnTabSamples,
                                    BtnTabJingles, BtnTabComerciales, BtnTabSonidos })
        {
            b2.Foreground = b2 == btn ? accent : muted;
            b2.FontWeight = b2 == btn ? System.Windows.FontWeights.Bold
                                      : System.Windows.FontWeights.Normal;
        }

        // The effects carousel is refreshed each time its tab is opened.
        if (tag == "EFECTOS") RefreshFxCarousel();
    }

    // ── Jingles / Comerciales ─────────────────────────────────────────────

    private void OnJinglesChanged()
    {
        // InvokeAsync queues the re-render of both jingle and commercial lists on the UI thread
        // without blocking the caller.
        Dispatcher.InvokeAsync(() => { RenderDJJingles(); RenderDJComerciales(); });
    }

    private void BtnDJJingleAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Agregar Jingle",
            Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg;*.flac|Todos|*.*"
        };
        // Cancelling the dialog adds nothing; otherwise the chosen file goes to
        // JinglesCommercialsService.
        if (dlg.ShowDialog() != true) return;
        JinglesCommercialsService.Instance.AddJingle(dlg.FileName);
    }
}
