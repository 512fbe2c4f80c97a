/*
 * Code-behind for a studio control that handles microphone on/off, gain and level metering, local
 * MP3 recording, nine mini cart pads, and the AutoDJ status block with its genre and folder rule
 * editors. Handlers pass user actions to singleton services (MicrophoneService,
 * RadioEngineService, LocalRecordingService, CartWallService, AutoDjFolderService), and most
 * controls are then redrawn from the service state rather than from copies kept here. Methods
 * shaped as service callbacks (OnMicPeak, OnMiniPadPlayingChanged, OnAutoDjRulesChanged and
 * others) move their work onto the dispatcher before touching controls. AutoDJ status is cached in
 * _lastAutoDjOn and _lastAutoDjQueueCount, so a refresh with unchanged values redraws nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView : UserControl
{
    // ── Micrófono / Aprovisionamiento / Grabación ─────────────────────────

    private void BtnMicActivate_Click(object sender, RoutedEventArgs e)
    {
        var mic = StreamBoss.Services.Audio.MicrophoneService.Instance;
        // The button is a toggle: when the microphone is already active, a click only deactivates
        // it and returns.
        if (mic.IsActive) { mic.Deactivate(); return; }

        // SelectedIndex is -1 when no device is selected; Math.Max turns that into device 0
        // instead of passing a negative index.
        int deviceIdx = Math.Max(0, CboMicDevice.SelectedIndex);
        bool ok = mic.Activate(deviceIdx);
        // On failure only a warning is shown; the button text is left alone here and changes only
        // through RefreshMicUI.
        if (!ok)
        {
            MessageBox.Show(
                "No se pudo acceder al micrófono.\nVerifica que el dispositivo esté conectado y que la app tenga permisos.",
                "Micrófono", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnMicActiveChangedEvt(bool active)
    {
        // InvokeAsync queues the update on the UI thread, so the caller can raise this from any
        // thread without blocking.
        Dispatcher.InvokeAsync(() => RefreshMicUI(active));
    }

    private void RefreshMicUI(bool active)
    {
        BtnMicActivate.Content = active ? "■ Desactivar" : "🎙 Activar";
        // Only the inactive state zeroes the meter; while the mic is active, OnMicPeak sets its
        // value.
        if (!active) MeterMic.Value = 0;
    }

    private void OnMicPeak(float peak)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Convertir peak lineal a dB para el VU meter (rango -60dB a 0dB)
            double peakDb = peak > 0.00001f ? 20.0 * Math.Log10(peak) : -80.0;
            // Maps -60..0 dB onto 0..100. Example: peak 0.1 gives -20 dB, then (-20 + 60) / 60 *
            // 100 ≈ 66.7; peak 1.0 gives 100. A peak at or below 0.00001 becomes -80 dB and clamps
            // to 0, and peaks above 1.0 clamp to 100.
            MeterMic.Value = Math.Clamp((peakDb + 60.0) / 60.0 * 100.0, 0, 100);
        });
    }

    /// <summary>
    /// Worked values for the dB-to-linear conversion below: +6 dB gives about 1.995, 0 dB gives
    /// 1.0, -12 dB gives about 0.251.
    /// </summary>
    private void SliderMicGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // El slider es en dB (-12 a +18); convertimos a factor lineal para el motor.
        StreamBoss.Services.Audio.MicrophoneService.Instance.Gain =
            (float)Math.Pow(10, e.NewValue / 20.0);
        // ValueChanged can fire while the XAML is still loading, before the named TextBlock
        // exists, so the label is updated only when it is there.
        if (TxtMicGainVal is not null)
            TxtMicGainVal.Text = $"{(e.NewValue >= 0 ? "+" : "")}{e.NewValue:0} dB";
    }

    // Volumen de escucha/programa local (independiente en absoluto del
    // Master, el del stream). Solo escala el copy al dispositivo de monitor.
    private void SliderMonitorGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider percent becomes a 0..1 factor, e.g. 75 gives 0.75. The label truncates, so 74.6
        // shows "74%".
        RadioEngineService.Instance.MonitorGain = (float)(e.NewValue / 100.0);
        if (TxtMonitorGainVal is not null)
            TxtMonitorGainVal.Text = $"{(int)e.NewValue}%";
    }

    private void BtnMicRecord_Click(object sender, RoutedEventArgs e)
    {
        // Also a toggle: while recording, a click stops and refreshes the UI without opening the
        // save dialog.
        if (LocalRecordingService.Instance.IsRecording)
        {
            LocalRecordingService.Instance.Stop();
            RefreshRecordingUI();
            return;
        }

        // The default file name carries the current local time down to the second, so repeated
        // takes get different names.
        var dlg = new SaveFileDialog
        {
            Title = "Guardar grabación como",
            Filter = "MP3|*.mp3",
            FileName = $"Grabacion_{DateTime.Now:yyyyMMdd_HHmmss}.mp3",
        };
        // Cancelling the dialog returns before anything starts, and the UI keeps its current
        // state.
        if (dlg.ShowDialog() != true) return;

        if (!LocalRecordingService.Instance.Start(dlg.FileName, 192))
        {
            MessageBox.Show(
                "No se pudo crear el archivo de grabación — revisa que la carpeta sea escribible.",
                "Grabar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after a failed start as well, so the label and dot always follow IsRecording as the
        // service reports it.
        RefreshRecordingUI();
    }

    private void RefreshRecordingUI()
    {
        bool recording = LocalRecordingService.Instance.IsRecording;
        TxtMicRecordLabel.Text = recording ? "Detener" : "Grabar";
        // El círculo rojo es "idle → clic para empezar"; en verde indica que
        // ya está grabando.
        DotMicRecord.Fill = new SolidColorBrush(
            recording ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0xEF, 0x44, 0x44));
    }

    // ── Cart Wall (mini, dentro del micrófono) ────────────────────────────

    private void BuildMiniPads()
    {
        // Clearing first means a second call rebuilds the nine pads instead of adding nine more.
        PadGridMini.Children.Clear();
        for (int i = 0; i < 9; i++)
        {
            // Each pad closes over its own loop index, so a click maps back to the same cart slot.
            var pad = BuildMiniPad(i);
            _miniPads[i] = pad;
            PadGridMini.Children.Add(pad);
        }
    }

    private Border BuildMiniPad(int idx)
    {
        var pad = new Border
        {
            Margin          = new Thickness(4),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(6),
            Cursor          = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(1.2),
            Height          = 64
        };
        // Marking the event handled stops the click from bubbling to parent elements.
        pad.MouseLeftButtonDown += (_, ev) => { OnMiniPadClick(idx); ev.Handled = true; };
        RefreshMiniPad(idx, pad);
        return pad;
    }

    /// <summary>
    /// Looks up the pad stored by BuildMiniPads; if that slot in the array is still null, the
    /// overload below does nothing.
    /// </summary>
    private void RefreshMiniPad(int idx) => RefreshMiniPad(idx, _miniPads[idx]);

    private void RefreshMiniPad(int idx, Border? pad)
    {
        if (pad is null) return;
        // These slots belong to CartWallService and are shared with the Cart Wall tab, so both
        // views show the same assignment and play state.
        var slot     = CartWallService.Instance.Slots[idx];
        bool hasFile = !string.IsNullOrEmpty(slot.FilePath);
        bool playing = CartWallService.Instance.IsSlotPlaying(idx);

        Color accent;
        // A null or unparsable ColorHex makes ConvertFromString throw, and the pad falls back to a
        // fixed accent color.
        try { accent = (Color)ColorConverter.ConvertFromString(slot.ColorHex); }
        catch { accent = Color.FromRgb(0x7C, 0x3A, 0xED); }

        // Background is the accent at alpha 0x28, so every pad keeps its hue whatever its state.
        pad.Background   = new SolidColorBrush(Color.FromArgb(0x28, accent.R, accent.G, accent.B));
        // Three border states: playing is near-opaque white, an assigned file uses the accent at
        // alpha 0x8C, and an empty slot uses the accent at alpha 0x32.
        pad.BorderBrush  = new SolidColorBrush(playing
            ? Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)
            : hasFile ? Color.FromArgb(0x8C, accent.R, accent.G, accent.B)
                      : Color.FromArgb(0x32, accent.R, accent.G, accent.B));

        // The pad content is rebuilt from scratch on every refresh instead of editing the existing
        // text blocks.
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text                = $"PAD {slot.Label}",
            FontSize            = 9,
            FontWeight          = FontWeights.Bold,
            Foreground          = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text         = hasFile ? slot.DisplayName : "Vacío · clic para asignar",
            FontSize     = 10,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground   = hasFile ? Brushes.White
                                   : new SolidColorBrush(Color.FromArgb(0x78, 0x96, 0x96, 0xC8)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        pad.Child = panel;
    }

    private void OnMiniPadClick(int idx)
    {
        // An empty slot opens a file picker; once a slot has a file, clicking here only triggers
        // it.
        if (string.IsNullOrEmpty(CartWallService.Instance.Slots[idx].FilePath))
        {
            var dlg = new OpenFileDialog
            {
                Title  = $"Asignar audio al PAD {CartWallService.SlotLabels[idx]}",
                Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
            };
            if (dlg.ShowDialog() != true) return;
            // The pad is not redrawn here; it is redrawn when the service reports the assignment
            // back through OnMiniPadAssignmentChanged.
            CartWallService.Instance.AssignSlot(idx, dlg.FileName, null);
        }
        else
        {
            // Mismo PAD que también se ve y usa en la pestaña Cart Wall — la
            // reproducción ya está sincronizada entre ambas vistas.
            CartWallService.Instance.Trigger(idx);
        }
    }

    private void OnMiniPadAssignmentChanged(int idx)
    {
        // Slot indices 9 and above have no mini pad and are ignored.
        Dispatcher.InvokeAsync(() => { if (idx < 9) RefreshMiniPad(idx); });
    }

    private void OnMiniPadPlayingChanged(int idx, bool playing)
    {
        Dispatcher.InvokeAsync(() => { if (idx < 9) RefreshMiniPad(idx); });
    }

    // ── Cartuchera ────────────────────────────────────────────────────────
    // Comparte los MISMOS 9 slots que el Cart Wall de arriba del panel.

    private void TxtCartucheraLimpiar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (MessageBox.Show("¿Quitar los 9 sonidos asignados en la cartuchera? (también se quitan de Cart Wall, comparten los mismos slots)",
                            "Cartuchera", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Clears through the service, so the sounds also leave the Cart Wall tab, as the
        // confirmation text warns.
        for (int i = 0; i < 9; i++) CartWallService.Instance.ClearSlot(i);
    }

    // ── Radio funcional: bloque AutoDJ (cola unificada de los decks) ─────

    private void RefreshAutoDjStatus()
    {
        var dj = RadioEngineService.Instance.AutoDJ;
        bool on = dj.IsEnabled;
        int queueCount = dj.QueueCount;
        // Returns early when neither the enabled flag nor the queue count changed since the last
        // call, so this can run often without rebuilding brushes and text.
        if (on == _lastAutoDjOn && queueCount == _lastAutoDjQueueCount) return;

        // "on" cambia el pill de estado y el toggle "Automático" junto — vale
        // la pena refrescar ambos a la vez en cualquier cambio de "on", no
        // solo cuando cambia la cola (el único otro disparador de refresco).
        if (on != _lastAutoDjOn)
        {
            _lastAutoDjOn = on;

            IconAutoDjStatus.Foreground  = on ? _autoDjOnColor : _autoDjOffColor;
            TxtAutoDjStatusTitle.Text    = on ? "AUTODJ ACTIVO" : "AUTODJ LISTO";

            // Sin estos -=/+= alrededor de la asignación, cada cambio de
            // IsChecked hecho desde aquí dispararía ChkAutoDjAuto_Changed en
            // respuesta a un cambio nuestro, no del usuario.
            ChkAutoDjAuto.Checked   -= ChkAutoDjAuto_Changed;
            ChkAutoDjAuto.Unchecked -= ChkAutoDjAuto_Changed;
            ChkAutoDjAuto.IsChecked = on;
            ChkAutoDjAuto.Checked   += ChkAutoDjAuto_Changed;
            ChkAutoDjAuto.Unchecked += ChkAutoDjAuto_Changed;
        }

        // The cache and subtitle update on every call that gets past the early return, whether the
        // enabled flag or the queue size changed.
        _lastAutoDjQueueCount = queueCount;
        TxtAutoDjStatusSub.Text = queueCount > 0
            ? $"{queueCount} pista(s) en cola"
            : "Sin siguiente pista preparada";
    }

    private void ChkAutoDjAuto_Changed(object sender, RoutedEventArgs e)
    {
        var dj = RadioEngineService.Instance.AutoDJ;
        // IsChecked is a nullable bool, so only an explicit true starts the AutoDJ; false or null
        // goes to the disable branch.
        if (ChkAutoDjAuto.IsChecked == true)
        {
            // StartAutoDj can still decline when the queue is empty, in which case the AutoDJ
            // stays disabled.
            if (!dj.IsEnabled) StartAutoDj();
        }
        else if (dj.IsEnabled)
        {
            dj.Disable();
        }
        RefreshAutoDjStatus();
    }

    private void BtnAutoDjStart_Click(object sender, RoutedEventArgs e) => StartAutoDj();

    private void StartAutoDj()
    {
        var dj = RadioEngineService.Instance.AutoDJ;
        if (dj.IsEnabled) return;

        // Combo index to crossfade seconds: 0→0, 1→2, 2→4, 3→8, 4→12; -1 or any other index falls
        // back to 2. CboTransicion_SelectionChanged uses the same table, so the two must be kept
        // in step.
        int fadeSeconds = CboTransicion.SelectedIndex switch
        {
            0 => 0, 1 => 2, 2 => 4, 3 => 8, 4 => 12, _ => 2
        };
        // Deck A is chosen only when it is playing; otherwise B is chosen, even if B is idle.
        string targetDeck = _deckA.IsPlaying ? "A" : "B";

        // Only a queue that already holds tracks is resumed; with an empty queue the AutoDJ is
        // never enabled and the method returns after the message, skipping the status refresh.
        if (dj.QueueCount > 0)
        {
            // Respeta la cola que ya armó "Agregar a lista" — no descarta y
            // re-arma la lista entera desde las Reglas.
            dj.CrossfadeSeconds = fadeSeconds;
            dj.SetActiveDeck(targetDeck);
            dj.Resume();
        }
        else
        {
            MessageBox.Show("No hay pistas preparadas — arma una regla de género o de carpeta y usá \"Agregar a lista\" primero.",
                "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RefreshAutoDjStatus();
    }

    private void BtnAutoDjSkip_Click(object sender, RoutedEventArgs e)
    {
        // La pista ACTUAL de un deck NO es "a mitad de la cola" — la cola
        // unificada (QueueManager) solo contiene las canciones siguientes,
        // Stop() no avanza nada por sí solo: el AutoDJ carga/reproduce su
        // SIGUIENTE pista en cuanto detecta que este deck terminó.
        var currentDeck = _deckA.IsPlaying ? _deckA : _deckB.IsPlaying ? _deckB : null;
        if (currentDeck is null) return;
        currentDeck.Stop();
    }

    private void BtnAutoDjClear_Click(object sender, RoutedEventArgs e)
    {
        RadioEngineService.Instance.AutoDJ.ClearQueue();
        // The preview is redrawn before the status so the queue card and the status pill both
        // reflect the cleared queue.
        RenderAutoDjQueuePreview();
        RefreshAutoDjStatus();
    }

    private void OnAutoDJLoadTrack(string deck, string filePath)
    {
        // El AutoDJ corre desde su propio timer en segundo plano, no desde
        // un clic de botón — todo toque de UI tiene que saltar al hilo
        // principal primero.
        Dispatcher.Invoke(() => RadioEngineService.Instance.LoadDeck(deck, filePath));
    }

    private void OnAutoDJPlayDeck(string deck)
    {
        Dispatcher.Invoke(() =>
        {
            // Like the load callback, this waits on the UI thread until the deck card is redrawn.
            RefreshDeckCard(deck);
        });
    }

    private void OnAutoDJEnded() => Dispatcher.Invoke(RefreshAutoDjStatus);

    private void CboTransicion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int fadeSeconds = CboTransicion.SelectedIndex switch
        {
            0 => 0, 1 => 2, 2 => 4, 3 => 8, 4 => 12, _ => 2
        };
        // Changing the transition applies straight away, even while the AutoDJ is running.
        RadioEngineService.Instance.AutoDJ.CrossfadeSeconds = fadeSeconds;
    }

    // ── Reglas de géneros y carpetas del AutoDJ (tuerca) ──────────────────

    private void ExpGenreRotation_Toggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The new state is worked out from the current visibility, and the genre chips are rebuilt
        // only when the panel opens, not when it closes.
        bool show = PanelGenreRotationBody.Visibility != Visibility.Visible;
        PanelGenreRotationBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) RefreshGenreRuleGenres();
    }

    private void ExpFolders_Toggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        PanelFoldersBody.Visibility = PanelFoldersBody.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    // Géneros que el AutoDJ puede elegir HOY — sacados de la biblioteca real
    // (SongDatabase.GetAllSongs().Genre), en vez de una lista fija hardcodeada.
    private void RefreshGenreRuleGenres()
    {
        PanelGenreChips.Children.Clear();
        // Genres are matched ignoring case, so "Rock" and "rock" give one chip, with the spelling
        // Distinct meets first; blank genres are dropped.
        var genres = _libraryDb.GetAllSongs()
            .Select(s => s.Genre)
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TxtGenreChipsEmpty.Visibility = genres.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var g in genres) PanelGenreChips.Children.Add(BuildGenreChip(g));
    }

    private Border BuildGenreChip(string genre)
    {
        var chip = new Border
        {
            CornerRadius    = new CornerRadius(12),
            Padding         = new Thickness(10, 5, 10, 5),
            Margin          = new Thickness(0, 0, 6, 6),
        };
        // TryFindResource returns null when the key is missing, so each brush has a fixed
        // fallback.
        chip.Background  = TryFindResource("BrCardHover") as Brush ?? Brushes.Transparent;
        chip.BorderBrush = TryFindResource("BrBorder") as Brush ?? Brushes.Gray;
        chip.BorderThickness = new Thickness(1);
        chip.Cursor = System.Windows.Input.Cursors.Hand;
        chip.Child  = new TextBlock
        {
            Text       = genre,
            FontSize   = 11,
            Foreground = Brushes.White,
        };
        chip.MouseLeftButtonDown += (_, ev) =>
        {
            // A chip click only fills the genre text box; the rule is created by
            // BtnGenreRuleAdd_Click.
            TxtGenreRuleGenre.Text = genre;
            ev.Handled = true;
        };
        return chip;
    }

    private void BtnGenreRuleAdd_Click(object sender, RoutedEventArgs e)
    {
        string genre = TxtGenreRuleGenre.Text.Trim();
        if (string.IsNullOrWhiteSpace(genre))
        {
            MessageBox.Show("Escribí un género o categoría (por ejemplo: Rancheras).",
                "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Rejects text that is not an integer as well as zero and negatives, e.g. "abc", "0" or
        // "-3".
        if (!int.TryParse(TxtGenreRuleCount.Text, out int count) || count <= 0)
        {
            MessageBox.Show("La cantidad de temas debe ser un número mayor que 0.",
                "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The cast relies on the combo items being in the same order as the RotationOrder values.
        var order = (RotationOrder)CboGenreRuleOrder.SelectedIndex;
        AutoDjFolderService.Instance.AddGenreRule(new GenreRule
        {
            Genre = genre,
            Count = count,
            Order = order,
        });

        // Only the genre box is cleared; the count box keeps its value for the next rule.
        TxtGenreRuleGenre.Clear();

        // Checked after saving: a rule with no matching song is kept, and the user only gets a
        // notice.
        bool anyMatch = _libraryDb.GetAllSongs()
            .Any(s => string.Equals(s.Genre, genre, StringComparison.OrdinalIgnoreCase));
        if (!anyMatch)
        {
            MessageBox.Show(
                $"La regla \"{genre}\" se guardó, pero todavía ninguna canción de tu biblioteca tiene ese género asignado — el AutoDJ no va a tener nada para rotar hasta que clasifiques algunas.\n\nAndá al Explorador, clic derecho sobre un archivo (o usá \"📥 Importar\" en una carpeta) y elegí \"🏷 Asignar género\".",
                "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void RenderGenreRules()
    {
        var rules = AutoDjFolderService.Instance.GenreRules;
        // The summary updates before the empty check, so it is right in both branches.
        TxtGenreRulesSummary.Text = rules.Count == 0
            ? "Sin reglas configuradas"
            : $"{rules.Count} regla(s) configurada(s)";

        PanelGenreRules.Children.Clear();
        if (rules.Count == 0)
        {
            PanelGenreRules.Children.Add(new TextBlock
            {
                Text              = "Agrega una regla, por ejemplo: Rancheras × 6.",
                FontSize          = 11,
                Opacity           = 0.6,
                Foreground        = TryFindResource("BrTextMuted") as Brush ?? Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            return;
        }

        for (int i = 0; i < rules.Count; i++)
        {
            // Each row keeps the index it had when built, so the list has to be rebuilt after any
            // removal for indices to stay aligned; OnAutoDjRulesChanged rebuilds both lists.
            PanelGenreRules.Children.Add(BuildRuleRow(
                $"{rules[i].Genre} × {rules[i].Count}",
                OrderLabel(rules[i].Order),
                i,
                idx => AutoDjFolderService.Instance.RemoveGenreRule(idx)));
        }
    }

    /// <summary>
    /// Async void because it is an event handler; the await keeps the UI responsive during the
    /// folder scan.
    /// </summary>
    private async void BtnFolderRuleAdd_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms dialog is disposed when the method exits, including on early returns.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Elegí una carpeta de música para el AutoDJ"
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // The count is checked only after a folder is picked, so a bad count is reported after the
        // dialog closes.
        if (!int.TryParse(TxtFolderRuleCount.Text, out int count) || count <= 0)
        {
            MessageBox.Show("La cantidad por carpeta debe ser un número mayor que 0.",
                "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var order = (RotationOrder)CboFolderRuleOrder.SelectedIndex;

        // Disabling the button prevents a second scan from starting while this one is awaited; the
        // original content is saved for the finally block.
        BtnFolderRuleAdd.IsEnabled = false;
        var original = BtnFolderRuleAdd.Content;
        try
        {
            BtnFolderRuleAdd.Content = "⏳ Escaneando...";
            // Progress messages from the scan are posted to the UI thread and shown as the button
            // text.
            await AutoDjFolderService.Instance.AddFolderRuleAsync(new FolderRule
            {
                Path          = dlg.SelectedPath,
                CountPerFolder = count,
                Order         = order,
            }, msg => Dispatcher.InvokeAsync(() => BtnFolderRuleAdd.Content = msg));

            // The genre lists refresh only after the scan completes; if it throws, these calls are
            // skipped and the finally still restores the button.
            RefreshLibraryGenres();
            RefreshGenreRuleGenres();
        }
        finally
        {
            BtnFolderRuleAdd.IsEnabled = true;
            BtnFolderRuleAdd.Content  = original;
        }
    }

    private void RenderFolderRules()
    {
        var rules = AutoDjFolderService.Instance.FolderRules;
        TxtFolderRulesSummary.Text = rules.Count == 0
            ? "Sin carpetas configuradas"
            : $"{rules.Count} carpeta(s) configurada(s)";

        PanelFolderRules.Children.Clear();
        if (rules.Count == 0)
        {
            PanelFolderRules.Children.Add(new TextBlock
            {
                Text              = "Agrega la primera carpeta musical para comenzar.",
                FontSize          = 11,
                Opacity           = 0.6,
                Foreground        = TryFindResource("BrTextMuted") as Brush ?? Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            return;
        }

        for (int i = 0; i < rules.Count; i++)
        {
            PanelFolderRules.Children.Add(BuildRuleRow(
                $"📁 {Path.GetFileName(rules[i].Path.TrimEnd('\\', '/'))}",
                $"{rules[i].CountPerFolder} × {OrderLabel(rules[i].Order)}",
                i,
                idx => AutoDjFolderService.Instance.RemoveFolderRule(idx)));
        }
    }

    /// <summary>
    /// Any value other than Alphabetical or RecentlyAdded shows as random.
    /// </summary>
    private static string OrderLabel(RotationOrder o) => o switch
    {
        RotationOrder.Alphabetical => "Alfabético",
        RotationOrder.RecentlyAdded => "Más reciente",
        _ => "Aleatorio",
    };

    private System.Windows.Controls.Grid BuildRuleRow(string title, string subtitle, int index, Action<int> onRemove)
    {
        // Two columns: the title stretches in the star column, and the subtitle and remove mark
        // share the auto-width column on the right.
        var g = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 6) };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        g.Children.Add(new TextBlock
        {
            Text         = title,
            FontSize     = 11,
            FontWeight   = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground   = Brushes.White,
        });

        var sub = new TextBlock
        {
            Text      = subtitle,
            FontSize  = 10,
            Foreground = TryFindResource("BrTextMuted") as Brush ?? Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        System.Windows.Controls.Grid.SetColumn(sub, 1);

        var remove = new TextBlock
        {
            Text       = "✕",
            FontSize   = 11,
            Cursor     = System.Windows.Input.Cursors.Hand,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x80)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The callback gets the index fixed when the row was built; Handled keeps the click from
        // reaching the parent.
        remove.MouseLeftButtonDown += (_, ev) => { onRemove(index); ev.Handled = true; };

        var trailing = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        trailing.Children.Add(sub);
        trailing.Children.Add(remove);
        System.Windows.Controls.Grid.SetColumn(trailing, 1);
        g.Children.Add(trailing);

        return g;
    }

    private void OnAutoDjRulesChanged()
    {
        // Both lists are rebuilt on the UI thread whenever a rule changes, which also renumbers
        // the remove callbacks.
        Dispatcher.InvokeAsync(() =>
        {
            RenderGenreRules();
            RenderFolderRules();
        });
    }

    private void OnAutoDjAutoRefilled()
    {
        // Refleja en la tarjeta "Cola" las pistas que el AutoDJ agregó solo.
        Dispatcher.InvokeAsync(RenderAutoDjQueuePreview);
    }

    private void ChkGenreMaintainAuto_Changed(object sender, RoutedEventArgs e)
    {
        // The threshold is updated only when its text parses as an integer; otherwise the old
        // value stays. Save then stores both settings.
        AutoDjFolderService.Instance.GenreMaintainAuto = ChkGenreMaintainAuto.IsChecked == true;
        if (int.TryParse(TxtGenreRefillThreshold.Text, out int th))
            AutoDjFolderService.Instance.GenreRefillThreshold = th;
        AutoDjFolderService.Instance.Save();
    }

    private void ChkFolderMaintainAuto_Changed(object sender, RoutedEventArgs e)
    {
        // Same pattern as the genre setting: the flag always updates, the threshold only on a
        // valid integer, then everything is saved.
        AutoDjFolderService.Instance.FolderMaintainAuto = ChkFolderMaintainAuto.IsChecked == true;
        if (int.TryParse(TxtFolderRefillThreshold.Text, out int th))
            AutoDjFolderService.Instance.FolderRefillThreshold = th;
        AutoDjFolderService.Instance.Save();
    }

    /// <summary>
    /// These two buttons differ only in the flag passed to ApplyGenreQueue: false for "add to
    /// list", true for "replace pending".
    /// </summary>
    private void BtnGenreAddToList_Click(object sender, RoutedEventArgs e) => ApplyGenreQueue(false);
    private void BtnGenreReplacePending_Click(object sender, RoutedEventArgs e) => ApplyGenreQueue(true);
}
