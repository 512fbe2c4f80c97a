/*
 * Drives the DJ view's side panels: microphone capture, voice presets, Auto-DJ, the VU meters and
 * clock, the scratch pads, the tab strip, play history and saved playlists. Service callbacks such
 * as mic peaks, Auto-DJ events, jingle state, history entries and playlist changes are routed
 * through Dispatcher before they touch controls. Slider positions are read in dB and handed to
 * MicrophoneService as linear factors. State kept across calls includes the active tab, the
 * current jingle path, the open playlist id and the scratch flags, angles and last pointer
 * position. Scratch sound comes from one output that plays all the time; only its gain is raised
 * by pointer motion and lowered by a timer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Services.Audio;

namespace StreamBoss.Views.RadioDJ;

public partial class RadioDJView
{
    /// <summary>
    /// Besides hiding the panel, collapsing it makes OnMicPeak return early, so the VU meter stops
    /// updating until the panel is visible again.
    /// </summary>
    private void BtnMicClose_Click(object sender, RoutedEventArgs e)
    {
        _micPanelOpen = false;
        MicPanel.Visibility = Visibility.Collapsed;
    }

    private void RefreshMicDevices()
    {
        // The handler is detached so that clearing the items and setting SelectedIndex in code do
        // not run CboMicDevice_SelectionChanged, which would save settings and re-activate a
        // running mic.
        CboMicDevice.SelectionChanged -= CboMicDevice_SelectionChanged;
        CboMicDevice.Items.Clear();

        var devices = MicrophoneService.GetDevices();
        if (devices.Length == 0)
        {
            // With no devices a single text item is shown and selected, so the combo is never
            // blank.
            CboMicDevice.Items.Add("No se encontraron dispositivos");
            CboMicDevice.SelectedIndex = 0;
        }
        else
        {
            // Items are added in GetDevices order because the combo index is passed directly to
            // Activate as the device index.
            foreach (var d in devices) CboMicDevice.Items.Add(d);
            // Preferir el último dispositivo usado; si no aparece, default del SO.
            CboMicDevice.SelectedIndex = MicrophoneService.ResolvePreferredDeviceIndex();
        }

        // Re-attached only after the list and selection are final, so only later user changes
        // reach the handler.
        CboMicDevice.SelectionChanged += CboMicDevice_SelectionChanged;
    }

    private void BtnMicActivate_Click(object sender, RoutedEventArgs e)
    {
        var mic = MicrophoneService.Instance;
        if (mic.IsActive)
        {
            mic.Deactivate();
            UpdateMicUI(false);
        }
        else
        {
            // A SelectedIndex of -1 (nothing selected) is clamped to device 0.
            var idx = Math.Max(0, CboMicDevice.SelectedIndex);
            var ok  = mic.Activate(idx);
            // The UI follows the result of Activate, so a failed start leaves the panel in its
            // inactive look before the warning appears.
            UpdateMicUI(ok);
            if (!ok)
                MessageBox.Show("No se pudo acceder al micrófono.\nVerifica que el dispositivo esté conectado y que la app tenga permisos.",
                    "Micrófono", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// InvokeAsync queues the update on the UI thread without making the caller wait.
    /// </summary>
    private void OnMicActiveChanged(bool active) =>
        Dispatcher.InvokeAsync(() => UpdateMicUI(active));

    private void UpdateMicUI(bool active)
    {
        if (active)
        {
            TxtMicBtnIcon.Text  = "■";
            TxtMicBtnLabel.Text = "DESACTIVAR MICRÓFONO";
            MicDot.Fill         = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            TxtMicStatus.Text   = "🔴 EN VIVO — Capturando audio";
            TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            BtnMicToggle.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
        }
        else
        {
            TxtMicBtnIcon.Text  = "🎤";
            TxtMicBtnLabel.Text = "ACTIVAR MICRÓFONO";
            MicDot.Fill         = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x55));
            TxtMicStatus.Text   = "Inactivo";
            TxtMicStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x77));
            // Falls back to a fixed colour when the BrAccentLt resource cannot be found.
            BtnMicToggle.Foreground = Application.Current.TryFindResource("BrAccentLt") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0xA7, 0x8B, 0xFA));
            // The meter and peak text are reset here because OnMicPeak updates only while peaks
            // keep arriving.
            MicVuMeter.Value    = 0;
            TxtMicPeak.Text     = "-∞ dB";
        }
    }

    private void OnMicPeak(float peak)
    {
        // Background priority lets input and rendering run before meter updates.
        Dispatcher.InvokeAsync(() =>
        {
            // Solo actualizar el VU si el panel está visible
            if (MicPanel.Visibility != Visibility.Visible) return;

            // Linear peak to dBFS with a floor of -80 dB for near-silence; the meter spans -60 to
            // 0 dB. Example: peak 0.5 gives about -6.0 dB and (54/60)*100 ≈ 90%; peak 0.1 gives
            // -20 dB and 66.7%; peak 0 gives -80 dB, which clamps to 0% and shows "-∞ dB".
            double dB = peak > 0.00001f ? 20.0 * Math.Log10(peak) : -80.0;
            double pct = Math.Max(0, Math.Min(100, (dB + 60.0) / 60.0 * 100.0));
            MicVuMeter.Value = pct;
            TxtMicPeak.Text = dB < -79 ? "-∞ dB" : $"{dB:0.0} dB";

            // Red above 88% (about -7.2 dB), amber above 72% (about -16.8 dB), green below; a 0.5
            // peak at about 90% shows red.
            MicVuMeter.Foreground = pct > 88
                ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
                : pct > 72
                    ? new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24))
                    : new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SliderMicGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while the label is still null, for example when the slider's initial value is
        // applied during initialization; Gain is not set in that case either.
        if (TxtMicGain == null) return;
        double dB = e.NewValue;
        TxtMicGain.Text = $"{(dB >= 0 ? "+" : "")}{dB:0} dB";
        // dB to linear amplitude, 10^(dB/20): +6 dB gives about 2.0, 0 dB gives 1.0, -6 dB gives
        // about 0.5.
        MicrophoneService.Instance.Gain = (float)Math.Pow(10.0, dB / 20.0);
    }

    private void SliderMicGate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtMicGate == null) return;
        double dB = e.NewValue;
        TxtMicGate.Text = $"{dB:0} dB";
        // Same conversion for the gate threshold: -40 dB becomes 0.01 linear amplitude.
        MicrophoneService.Instance.GateThreshold = (float)Math.Pow(10.0, dB / 20.0);
    }

    private void CboMicDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Settings are written only when the selected item is a string that differs from the
        // stored name, so picking the same device again does not save.
        if (CboMicDevice.SelectedItem is string selectedDevice)
        {
            var settings = AppSettingsService.Instance.Current;
            if (settings.MicrophoneDevice != selectedDevice)
            {
                settings.MicrophoneDevice = selectedDevice;
                AppSettingsService.Instance.Save(settings);
            }
        }

        // Si el micrófono ya está capturando, reactivar con el nuevo dispositivo para
        // reenrutar la captura sin tener que pulsar DESACTIVAR + ACTIVAR manualmente.
        var mic = MicrophoneService.Instance;
        // Switching devices while idle only updates the stored preference; capture does not start.
        if (!mic.IsActive) return;

        var idx = Math.Max(0, CboMicDevice.SelectedIndex);
        mic.Activate(idx);
        // The UI is taken from IsActive after the call rather than from Activate's result.
        UpdateMicUI(mic.IsActive);
    }

    private void BtnVoicePreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;

        var tag = btn.Tag?.ToString();
        // A missing or unknown Tag falls back to the Normal preset.
        var preset = tag switch
        {
            "RadioVoice"   => VoicePreset.RadioVoice,
            "DeepVoice"    => VoicePreset.DeepVoice,
            "Studio"       => VoicePreset.Studio,
            "Broadcast"    => VoicePreset.Broadcast,
            "Podcast"      => VoicePreset.Podcast,
            "Telephone"    => VoicePreset.Telephone,
            "VintageRadio" => VoicePreset.VintageRadio,
            _              => VoicePreset.Normal
        };

        MicrophoneService.Instance.ApplyPreset(preset);

        // Highlight the selected preset button
        BtnPresetNormal.Style    = GetPresetStyle(preset == VoicePreset.Normal);
        // All eight preset buttons are restyled on every click, so exactly one gets the primary
        // style.
        BtnPresetRadio.Style     = GetPresetStyle(preset == VoicePreset.RadioVoice);
        BtnPresetDeep.Style      = GetPresetStyle(preset == VoicePreset.DeepVoice);
        BtnPresetStudio.Style    = GetPresetStyle(preset == VoicePreset.Studio);
        BtnPresetBroadcast.Style = GetPresetStyle(preset == VoicePreset.Broadcast);
        BtnPresetPodcast.Style   = GetPresetStyle(preset == VoicePreset.Podcast);
        BtnPresetTelephone.Style = GetPresetStyle(preset == VoicePreset.Telephone);
        BtnPresetVintage.Style   = GetPresetStyle(preset == VoicePreset.VintageRadio);
    }

    /// <summary>
    /// Returns null when the resource is missing, and assigning null returns the button to its
    /// default style.
    /// </summary>
    private Style? GetPresetStyle(bool active) =>
        Application.Current.TryFindResource(active ? "BtnPrimary" : "BtnGhost") as Style;

    // ── AUTO-DJ ───────────────────────────────────────────────────────────

    private void OnAutoDJLoadTrack(string deck, string filePath)
    {
        // Invoke is synchronous, so the Auto-DJ caller waits until the deck is loaded on the UI
        // thread.
        Dispatcher.Invoke(() => LoadDeck(deck, filePath));
    }

    private void OnAutoDJPlayDeck(string deck)
    {
        Dispatcher.Invoke(() =>
        {
            // Any deck name other than "A" is treated as deck B.
            var ico   = deck == "A" ? IcoPlayA   : IcoPlayB;
            var timer = deck == "A" ? _timerA     : _timerB;
            ico.Text  = "⏸";
            timer.Start();
            // Called after the deck's timer starts so the engine records the song start when the
            // play state is shown.
            RadioEngineService.Instance.NotifySongStarted();
        });
    }

    private void OnAutoDJEnded()
    {
        Dispatcher.Invoke(() =>
        {
            // Setting IsChecked in code does not raise Click, so ToggleAutoDJ_Click does not run
            // and engine.Disable is not called again.
            ToggleAutoDJ.IsChecked = false;
            TxtAutoDJState.Text = "Desactivado";
            TxtAutoDJState.Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
        });
    }

    private void OnJingleStateChanged(bool isPlaying)
    {
        Dispatcher.InvokeAsync(() =>
        {
            foreach (var (path, btn) in _jinglePlayButtons)
            {
                // Only the button whose path matches the current jingle, compared
                // case-insensitively, shows pause, and only while playing.
                bool isActive = isPlaying
                    && string.Equals(path, _currentJinglePath, StringComparison.OrdinalIgnoreCase);
                btn.Content = isActive ? "⏸" : "▶";
            }
            // The path is cleared after the loop, so the buttons are compared against it before it
            // is reset.
            if (!isPlaying) _currentJinglePath = null;
        });
    }

    private void CboAutoDJPlaylist_DropDownOpened(object sender, EventArgs e)
    {
        var playlists = PlaylistService.Instance.GetAll();
        // An empty list sets ItemsSource to null instead of binding an empty collection.
        CboAutoDJPlaylist.ItemsSource = playlists.Count > 0 ? playlists : null;
    }

    private void ToggleAutoDJ_Click(object sender, RoutedEventArgs e)
    {
        bool enable = ToggleAutoDJ.IsChecked == true;
        TxtAutoDJState.Text = enable ? "Activado" : "Desactivado";
        TxtAutoDJState.Foreground = enable
            ? new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E))
            : GetBrush("BrTextMuted");

        var engine = RadioEngineService.Instance.AutoDJ;
        if (!enable)
        {
            engine.Disable();
            return;
        }

        // Detectar cuál deck está sonando
        // Si ninguno está sonando, empezar con A
        string activeDeck;
        // If both decks are playing, A wins; if neither is, Auto-DJ starts on A.
        if (_deckA.IsPlaying)
            activeDeck = "A";
        else if (_deckB.IsPlaying)
            activeDeck = "B";
        else
        {
            activeDeck = "A"; // default
        }
        engine.SetActiveDeck(activeDeck);

        // Seleccionar los items de la playlist elegida (ninguno si no se eligió
        // ninguna) y filtrar solo archivos de audio existentes
        IEnumerable<PlaylistItem> items = Enumerable.Empty<PlaylistItem>();
        // With no playlist chosen, Enable still runs with an empty sequence.
        var selectedList = CboAutoDJPlaylist.SelectedItem as Playlist;
        if (selectedList != null)
            items = selectedList.Items.Where(i => !i.IsVideo && File.Exists(i.FilePath));

        // Falls back to 8 seconds if the slider is null; the value is truncated to whole seconds.
        int crossfade = (int)(SliderCrossfade?.Value ?? 8);
        engine.Enable(items, activeDeck, crossfade);
    }

    private void SliderCrossfade_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        TxtCrossfadeVal.Text = $"{(int)e.NewValue} seg";
        // While Auto-DJ is off the value is not pushed; the toggle reads the slider again on the
        // next enable.
        if (RadioEngineService.Instance.AutoDJ.IsEnabled)
            RadioEngineService.Instance.AutoDJ.CrossfadeSeconds = (int)e.NewValue;
    }

    private void VuTimer_Tick(object? sender, EventArgs e)
    {
        // Leer peaks desde RadioEngineService (valores reales del motor)
        var engine = RadioEngineService.Instance;
        // Engine peaks are scaled to the 80-pixel bar height, so 0.5 gives 40 px; values outside
        // 0–80 are clamped.
        double peakL = engine.PeakA * 80.0;
        double peakR = engine.PeakB * 80.0;

        VuBarL.Height = Math.Clamp(peakL, 0, 80);
        VuBarR.Height = Math.Clamp(peakR, 0, 80);

        // Master meter
        var masterW = MasterMeterRow.ActualWidth;
        // Master peak is a fraction of the row's current width: 0.25 on a 200 px row gives 50 px.
        MasterMeterBar.Width = Math.Clamp(engine.MasterPeak * masterW, 0, masterW);

        // Reloj: solo actualizar si cambió el minuto
        var now = DateTime.Now.ToString("hh:mm tt");
        if (now != _lastClockText)
        {
            _lastClockText = now;
            TxtDjClock.Text = now;
        }
    }

    private void InitScratch()
    {
        // The output keeps playing from the start; silence is a gain of 0, not a stopped device.
        _scratchOut = new WaveOutEvent { DesiredLatency = 60 };
        _scratchOut.Init(new SampleToWaveProvider(_scratchProv));
        _scratchOut.Play();
    }

    private void ScratchDecay_Tick(object? sender, EventArgs e)
    {
        // Fades 0.035 per tick, so the maximum gain of 0.8 reaches zero after 23 ticks.
        _scratchProv.Gain -= 0.035;
        if (_scratchProv.Gain <= 0)
        {
            // Clamped at zero and the timer is stopped, so gain never goes negative.
            _scratchProv.Gain = 0;
            _scratchDecay.Stop();
        }
    }

    private void Scratch_Down(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Capture keeps move and up events coming while the pointer is outside the pad.
        el.CaptureMouse();
        _lastScratchPos = e.GetPosition(el);
        // Stopping the fade lets a new grab continue the sound without it dying away.
        _scratchDecay.Stop();

        // Tag "A" selects pad A; any other tag, or none, selects pad B.
        if (el.Tag?.ToString() == "A") { _scratchingA = true; VinylGlow(ScratchPadA, true); }
        else { _scratchingB = true; VinylGlow(ScratchPadB, true); }
        e.Handled = true;
    }

    private void Scratch_Move(object sender, MouseEventArgs e)
    {
        bool isA = _scratchingA && sender == ScratchPadA;
        bool isB = _scratchingB && sender == ScratchPadB;
        // Reads as (neither pad active) or (left button up): the move is ignored in either case.
        if (!isA && !isB || e.LeftButton != MouseButtonState.Pressed) return;

        var el  = (FrameworkElement)sender;
        var pos = e.GetPosition(el);
        double dx = pos.X - _lastScratchPos.X;
        double dy = pos.Y - _lastScratchPos.Y;
        _lastScratchPos = pos;

        double spd = Math.Sqrt(dx * dx + dy * dy);
        // Very small movements are dropped, but the last position was already updated, so they do
        // not add up into a later delta.
        if (spd < 0.4) return;

        // Rotar el vinilo visualmente (más velocidad = más rotación)
        if (isA) { _vinylAngleA = (_vinylAngleA + dx * 3.0) % 360; RotVinylA.Angle = _vinylAngleA; }
        else { _vinylAngleB = (_vinylAngleB + dx * 3.0) % 360; RotVinylB.Angle = _vinylAngleB; }

        // Frecuencia: rango médio (220–3400 Hz) para sonar como voz/scratch audible.
        double freq = Math.Clamp(160 + spd * 70, 220, 3400);
        // Speed sets pitch and loudness: speed 10 gives 160 + 700 = 860 Hz and gain 0.26; speed
        // 0.5 gives 195, clamped to 220 Hz; gain reaches 0.8 at about 31 px per event.
        double gain = Math.Clamp(spd * 0.026, 0, 0.8);
        // Horizontal direction alone chooses the playback direction sent to the provider.
        double dir  = dx >= 0 ? 1.0 : -1.0;

        _scratchProv.Set(freq, gain, dir);
        // The level stays where Set left it until EndScratch starts the fade.
        _scratchDecay.Stop();
    }

    private void Scratch_Up(object sender, MouseButtonEventArgs e) => EndScratch(sender);
    private void Scratch_Leave(object sender, MouseEventArgs e) => EndScratch(sender);

    private void EndScratch(object sender)
    {
        if (sender is FrameworkElement el) el.ReleaseMouseCapture();
        // Any sender other than pad A clears pad B's state.
        if (sender == ScratchPadA) { _scratchingA = false; VinylGlow(ScratchPadA, false); }
        else                       { _scratchingB = false; VinylGlow(ScratchPadB, false); }
        _scratchDecay.Start();
    }

    /// <summary>
    /// A purple zero-depth shadow marks the pad being held; passing false removes the effect.
    /// </summary>
    private static void VinylGlow(FrameworkElement el, bool on) =>
        el.Effect = on
            ? new DropShadowEffect { Color = Color.FromRgb(120, 80, 220), BlurRadius = 22, Opacity = 0.85, ShadowDepth = 0 }
            : null;

    private void BtnTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var tag = btn.Tag?.ToString() ?? "";

        // Clicking the open tab again collapses the panel and clears every highlight.
        if (_activeTab == tag)
        {
            PanelTab.Visibility = Visibility.Collapsed;
            _activeTab = "";
            HighlightTab(null);
            return;
        }

        _activeTab = tag;
        // For a known tag exactly one panel is visible; an unknown tag hides all four while
        // PanelTab is still shown.
        PanelHistorial.Visibility = tag == "HISTORIAL" ? Visibility.Visible : Visibility.Collapsed;
        PanelListas.Visibility    = tag == "LISTAS"    ? Visibility.Visible : Visibility.Collapsed;
        PanelAuto.Visibility      = tag == "AUTO"      ? Visibility.Visible : Visibility.Collapsed;
        PanelBrowser.Visibility   = tag == "BROWSER"   ? Visibility.Visible : Visibility.Collapsed;
        PanelTab.Visibility       = Visibility.Visible;
        HighlightTab(btn);
        // The browser is refreshed each time its tab opens, so it reflects current data.
        if (tag == "BROWSER") RefreshBrowser();
    }

    private void HighlightTab(Button? active)
    {
        var activeColor = new SolidColorBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
        var inactiveColor = GetBrush("BrTextMuted");
        // Null entries are skipped so the loop still runs if a tab button has not been created
        // yet.
        foreach (var t in new[] { BtnTabListas, BtnTabHistorial, BtnTabAuto, BtnTabBrowser })
        {
            if (t == null) continue;
            // The cast gives both branches the type Brush so the conditional compiles.
            t.Foreground = t == active ? (Brush)activeColor : inactiveColor;
            t.FontWeight = t == active ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    // ── HISTORIAL ─────────────────────────────────────────────────────────
    private void AddToHistory(string title, string artist, string duration, string filePath = "")
    {
        // The list on screen is not changed here; it updates when the service calls
        // OnHistoryEntryAdded.
        PlaybackHistoryService.Instance.Add(title, artist, duration, filePath);
    }

    private void OnHistoryEntryAdded(PlaybackHistoryService.HistoryEntry e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            TxtHistorialVacio.Visibility = Visibility.Collapsed;

            // Each existing row's number in column 0 goes up by one before the new row is inserted
            // as number 1.
            foreach (var grid in HistorialList.Children.OfType<Grid>())
            {
                var numBlock = grid.Children.OfType<TextBlock>().FirstOrDefault(b => Grid.GetColumn(b) == 0);
                if (numBlock != null && int.TryParse(numBlock.Text, out int n))
                    numBlock.Text = (n + 1).ToString();
            }

            // The entry's Source fills the artist line, and the time uses the 24-hour format.
            HistorialList.Children.Insert(0, BuildHistoryRow(1,
                e.Title, e.Source, e.Timestamp.ToString("HH:mm"), e.Duration));

            // Keeps at most 12 rows: with 12 rows, renumbering gives 2–13, the new row is 1, and
            // row 13 at the bottom is removed.
            if (HistorialList.Children.Count > 12)
                HistorialList.Children.RemoveAt(HistorialList.Children.Count - 1);

            // Mantener el explorador sincronizado cuando está enfocado en historial
            if (_browserSource == "HISTORIAL") RefreshBrowser();
        });
    }

    /// <summary>
    /// Four columns: 26 px number, a star-width stack with title over artist, 55 px time, and 42 px
    /// duration aligned right.
    /// </summary>
    private static Grid BuildHistoryRow(int num, string title, string artist, string time, string dur)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });

        // The local helper sets the column and adds the element in one step, so every child is
        // placed.
        void tx(int col, UIElement el) { Grid.SetColumn(el, col); g.Children.Add(el); }

        tx(0, new TextBlock { Text = num.ToString(), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = GetBrush("BrTextMuted") });
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("BrText") });
        stack.Children.Add(new TextBlock { Text = artist, FontSize = 10, Foreground = GetBrush("BrTextMuted") });
        tx(1, stack);
        tx(2, new TextBlock { Text = time, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = GetBrush("BrTextMuted") });
        tx(3, new TextBlock { Text = dur,  FontSize = 10, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Foreground = GetBrush("BrTextMuted") });

        return g;
    }

    // ── LISTAS (servicio) ─────────────────────────────────────────────────
    private void OnPlaylistsChanged()
    {
        // The method group is queued on the UI thread, so the rebuild never runs on the caller's
        // thread.
        Dispatcher.InvokeAsync(RefreshListasPanel);
    }

    private void RefreshListasPanel()
    {
        // The cards are rebuilt from scratch on each change, and indices restart at 0.
        ListasContainer.Children.Clear();
        var playlists = StreamBoss.Services.PlaylistService.Instance.GetAll();
        TxtListasVacio.Visibility = playlists.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        int idx = 0;
        foreach (var p in playlists)
            ListasContainer.Children.Add(BuildListaCard(p, idx++));

        // Poblar el ComboBox del tab AUTO DJ con las mismas listas
        CboAutoDJPlaylist.ItemsSource = playlists.Count > 0 ? playlists : null;

        // Re-renderizar tracks si había una lista abierta (mantiene el panel visible)
        if (_selectedListaId.HasValue)
        {
            // The open list is found again by id because the service returns new instances.
            var selected = playlists.FirstOrDefault(x => x.Id == _selectedListaId.Value);
            if (selected != null)
            {
                RenderListaTracks(selected);
                return;
            }

            // If the open list was deleted, its track panel is hidden and the selection is
            // cleared.
            BorderListaTracks.Visibility = Visibility.Collapsed;
            _selectedListaId = null;
        }
    }

    private void BtnNuevaLista_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NombreListaDialog();
        bool? ok = dlg.ShowDialog();
        // A cancelled dialog or a blank name does nothing.
        if (ok != true || string.IsNullOrWhiteSpace(dlg.NombreLista))
            return;

        // Only the service is updated here; the panel itself is not rebuilt by this method.
        StreamBoss.Services.PlaylistService.Instance.Create(dlg.NombreLista.Trim());
    }
}
