/*
 * Connects the advanced-programming, hour-announcer, liner and weather panels of the studio view
 * to the AdvancedSchedulerService and WeatherVoiceService singletons. Service events are queued
 * onto the UI dispatcher, and they rebuild the four rule lists, the summary stats and the liner
 * status. Add buttons open a modal dialog and pass its result to the service, and each row's ✕
 * calls the matching remove method. The hour, liner and weather sections share one pattern. A Load
 * method copies the config into the controls while a _loading*UI flag is set, so the change and
 * save handlers return early. User edits then write control values back to the config and save
 * through the service.
 */
namespace StreamBoss.Views.Estudio;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using StreamBoss.Services;
using System.Collections.Generic;

public partial class EstudioView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
    // ─── Filas dinámicas: rotación, bloques, anuncios y spots ────────────
    private void OnSchedulerDataChanged()
    {
        // The work is queued on the Dispatcher because the panels' children and TextBlocks may
        // only be touched on the UI thread.
        Dispatcher.InvokeAsync(() =>
        {
            // Each panel is rebuilt from the service's current lists. The stats and liner text are
            // refreshed last so they match the rows just drawn.
            RenderRotationElements();
            RenderMusicBlocks();
            RenderAdBatches();
            RenderIndividualSpots();
            RefreshSchedulerStats();
            RefreshLinerStatusText();
        });
    }

    private void OnSchedulerActivityLogged(string text)
    {
        // Queued on the UI thread because AppendSchedulerActivity changes the activity panel's
        // children.
        Dispatcher.InvokeAsync(() => AppendSchedulerActivity(text));
    }

    private void OnWeatherDataChanged()
    {
        // LoadWeatherUI rewrites every weather control under _loadingWeatherUI, so the reload does
        // not trigger a save back into the config.
        Dispatcher.InvokeAsync(LoadWeatherUI);
    }


    /// <summary>
    /// The block is added only when the dialog returns true and has a non-null Result. Cancelling
    /// or closing the dialog adds nothing. Setting Owner keeps the modal dialog above the main
    /// window.
    /// </summary>
    private void BtnAddMusicBlock_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new MusicBlockDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
            StreamBoss.Services.AdvancedSchedulerService.Instance.AddMusicBlock(dlg.Result);
    }

    /// <summary>
    /// Same pattern as the music-block button: a result is handed to the service only on a
    /// confirmed, non-null Result.
    /// </summary>
    private void BtnAddAdBatch_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AdBatchDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
            StreamBoss.Services.AdvancedSchedulerService.Instance.AddAdBatch(dlg.Result);
    }

    /// <summary>
    /// Same confirm-and-add pattern, for rotation elements.
    /// </summary>
    private void BtnAddRotationElement_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new RotationElementDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
            StreamBoss.Services.AdvancedSchedulerService.Instance.AddRotationElement(dlg.Result);
    }

    /// <summary>
    /// Same confirm-and-add pattern, for individual spots.
    /// </summary>
    private void BtnAddIndividualSpot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new IndividualSpotDialog { Owner = System.Windows.Application.Current.MainWindow };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
            StreamBoss.Services.AdvancedSchedulerService.Instance.AddIndividualSpot(dlg.Result);
    }

    private static string DaysSummary(bool[] days)
    {
        string[] names = { "L", "M", "X", "J", "V", "S", "D" };
        if (days.All(d => d)) return "todos los días";
        var selected = names.Where((_, i) => days[i]).ToList();
        return selected.Count == 0 ? "ningún día" : string.Join("", selected);
    }

    /// <summary>
    /// Builds one list row with three columns: a status dot, a title/subtitle stack that takes the
    /// remaining width (star column), and a ✕ glyph that runs onRemove. Long texts are cut with an
    /// ellipsis instead of widening the row.
    /// </summary>
    private System.Windows.Controls.Grid BuildSchedRow(string title, string subtitle, bool active, System.Action onRemove)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The dot is green for active items and grey-blue for inactive ones. It is the only visual
        // cue for the Active flag in the row.
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new System.Windows.Media.SolidColorBrush(
                active
                    ? System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)
                    : System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x70))
        };
        grid.Children.Add(dot);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Uses the BrTextMuted theme brush if the resource resolves, and falls back to Gray
        // otherwise.
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 10,
            Foreground = TryFindResource("BrTextMuted") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var remove = new TextBlock
        {
            Text = "✕",
            FontSize = 12,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x80)),
            Margin = new Thickness(10, 0, 0, 0)
        };
        // Marking the mouse event handled stops it from bubbling to the parent panels after the
        // removal.
        remove.MouseLeftButtonDown += (_, e) => { onRemove(); e.Handled = true; };
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// Clear also detaches the XAML placeholder TxtRotationElementsEmpty, so that same element is
    /// re-added when the list is empty. The subtitle trims a trailing backslash before GetFileName.
    /// "C:\Musica\Jingles\" shows "Jingles" instead of an empty name. Each lambda captures its own
    /// foreach variable, so every ✕ removes its own element.
    /// </summary>
    private void RenderRotationElements()
    {
        var items = StreamBoss.Services.AdvancedSchedulerService.Instance.RotationElements;
        PanelRotationElements.Children.Clear();
        if (items.Count == 0) { PanelRotationElements.Children.Add(TxtRotationElementsEmpty); return; }
        foreach (var r in items)
            PanelRotationElements.Children.Add(BuildSchedRow($"{r.Name} — {r.Type}",
                $"cada {r.EveryNSongs} canciones · {DaysSummary(r.Days)} · {System.IO.Path.GetFileName(r.FolderPath.TrimEnd('\\'))}",
                r.Active, () => StreamBoss.Services.AdvancedSchedulerService.Instance.RemoveRotationElement(r)));
    }

    private void RenderMusicBlocks()
    {
        var items = StreamBoss.Services.AdvancedSchedulerService.Instance.MusicBlocks;
        PanelMusicBlocks.Children.Clear();
        if (items.Count == 0) { PanelMusicBlocks.Children.Add(TxtMusicBlocksEmpty); return; }
        // StartTime is a TimeSpan formatted with hh\:mm, so 7:05 shows as "07:05".
        foreach (var b in items)
            PanelMusicBlocks.Children.Add(BuildSchedRow(b.Name, $"{b.StartTime:hh\\:mm} · {DaysSummary(b.Days)}", b.Active,
                () => StreamBoss.Services.AdvancedSchedulerService.Instance.RemoveMusicBlock(b)));
    }

    private void RenderAdBatches()
    {
        var items = StreamBoss.Services.AdvancedSchedulerService.Instance.AdBatches;
        PanelAdBatches.Children.Clear();
        if (items.Count == 0) { PanelAdBatches.Children.Add(TxtAdBatchesEmpty); return; }
        foreach (var a in items)
        {
            // Only CadaNMinutos shows the minute interval. Every other activation mode shows the
            // song interval. A possible subtitle is "cada 30 min · 3 spots · 08:00-20:00".
            string mode = a.ActivationMode == StreamBoss.Models.AdActivationMode.CadaNMinutos
                ? $"cada {a.IntervalMinutes} min"
                : $"cada {a.IntervalSongs} canciones";
            PanelAdBatches.Children.Add(BuildSchedRow(a.Name, $"{mode} · {a.SpotsPerBatch} spots · {a.TimeStart:hh\\:mm}-{a.TimeEnd:hh\\:mm}", a.Active,
                () => StreamBoss.Services.AdvancedSchedulerService.Instance.RemoveAdBatch(a)));
        }
    }

    private void RenderIndividualSpots()
    {
        var items = StreamBoss.Services.AdvancedSchedulerService.Instance.IndividualSpots;
        PanelIndividualSpots.Children.Clear();
        // Same clear, placeholder and row pattern as the other lists, with the spot's fixed time
        // and days.
        if (items.Count == 0) { PanelIndividualSpots.Children.Add(TxtIndividualSpotsEmpty); return; }
        foreach (var s in items)
            PanelIndividualSpots.Children.Add(BuildSchedRow(s.Name, $"{s.Time:hh\\:mm} · {DaysSummary(s.Days)}", s.Active,
                () => StreamBoss.Services.AdvancedSchedulerService.Instance.RemoveIndividualSpot(s)));
    }

    // ── Resumen + actividad ──────────────────────────────────────────────
    private void RefreshSchedulerStats()
    {
        // Counts only items whose Active flag is set. The program label reflects only whether
        // AutoDJ is enabled.
        var svc = StreamBoss.Services.AdvancedSchedulerService.Instance;
        TxtStatBlocksActive.Text = svc.MusicBlocks.Count(b => b.Active).ToString();
        TxtStatBatchesActive.Text = svc.AdBatches.Count(a => a.Active).ToString();
        TxtStatCurrentProgram.Text = StreamBoss.Services.RadioEngineService.Instance.AutoDJ.IsEnabled ? "AutoDJ" : "Manual";

        // Próximo evento: bloques de hoy (o mañana si ya pasaron) + spots + hora automática.
        DateTime now = DateTime.Now;
        // DayOfWeek counts from Sunday = 0, but the Days arrays start on Monday. Adding 6 modulo 7
        // maps Monday (1) to 0 and Sunday (0) to 6.
        int dayIdx = ((int)now.DayOfWeek + 6) % 7;
        var queue = new List<(DateTime Time, string Label)>();
        foreach (var b in svc.MusicBlocks.Where(b => b.Active && b.Days[dayIdx]))
        {
            // Combines today's date with the item's time of day. A time already passed moves to
            // tomorrow, so at 14:00 a 09:00 block becomes tomorrow 09:00. The Days filter above
            // checked today's flag.
            DateTime dt = now.Date + b.StartTime;
            if (dt < now) dt = dt.AddDays(1);
            queue.Add((dt, "Bloque: " + b.Name));
        }
        // Spots are handled exactly like blocks: today's flag, with times already passed moved one
        // day ahead.
        foreach (var s in svc.IndividualSpots.Where(s => s.Active && s.Days[dayIdx]))
        {
            DateTime dt = now.Date + s.Time;
            if (dt < now) dt = dt.AddDays(1);
            queue.Add((dt, "Spot: " + s.Name));
        }
        // The announcer's next event is the top of the next hour. 14:37 gives 15:00, and 23:10
        // gives 00:00 of the next day, because AddHours crosses midnight.
        if (svc.HourAnnouncer.Active)
            queue.Add((now.Date.AddHours(now.Hour).AddHours(1), "Hora automática"));

        if (queue.Count == 0)
        {
            TxtStatNextEvent.Text = "Sin programación avanzada";
            return;
        }
        // Picks the earliest candidate. OrderBy is stable, so on equal times the first one added
        // wins: blocks, then spots, then the hour. HH:mm prints the 24-hour clock.
        var next = queue.OrderBy(c => c.Time).First();
        TxtStatNextEvent.Text = $"{next.Time:HH:mm} — {next.Label}";
    }

    private void AppendSchedulerActivity(string text)
    {
        // Removing the placeholder does nothing if it is already gone. The newest line goes to the
        // top, and the oldest lines are dropped from the bottom so at most 20 lines remain.
        PanelSchedulerActivity.Children.Remove(TxtSchedulerActivityEmpty);
        PanelSchedulerActivity.Children.Insert(0, new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 3),
            Foreground = TryFindResource("BrTextMuted") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray
        });
        while (PanelSchedulerActivity.Children.Count > 20)
            PanelSchedulerActivity.Children.RemoveAt(PanelSchedulerActivity.Children.Count - 1);
    }

    private void TxtSchedulerActivityClear_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clearing the panel also removes the placeholder, so it is added back to show the empty
        // state.
        PanelSchedulerActivity.Children.Clear();
        PanelSchedulerActivity.Children.Add(TxtSchedulerActivityEmpty);
    }

    // ─── Hora automática ──────────────────────────────────────────────────
    private void LoadHourAnnouncerUI()
    {
        // While the flag is set, the checkbox and combo assignments below can fire their change
        // handlers without saving. Combo index 0 means wait for a clean transition, and index 1
        // means the other entry mode.
        _loadingHourUI = true;
        var ha = StreamBoss.Services.AdvancedSchedulerService.Instance.HourAnnouncer;
        TxtHourFolder.Text = ha.FolderPath;
        ChkHourActive.IsChecked = ha.Active;
        CboHourEntry.SelectedIndex = ha.WaitForCleanTransition ? 0 : 1;
        _loadingHourUI = false;
        // Runs after the flag is reset. It only writes text and does not save.
        RefreshHourStats();
    }

    private void RefreshHourStats()
    {
        // Status order: no folder gives "Sin configurar", a folder with zero matching files gives
        // the HRSxx/MINxx message, and anything else gives "Configurado".
        var (total, hoursCount, exact, half) = StreamBoss.Services.AdvancedSchedulerService.Instance.GetHourFolderStats();
        TxtHourStats.Text = $"{total} archivos · {hoursCount} horas · {exact} exactas · {half} minutos";
        TxtHourStatus.Text = string.IsNullOrEmpty(StreamBoss.Services.AdvancedSchedulerService.Instance.HourAnnouncer.FolderPath)
            ? "Sin configurar"
            : total == 0 ? "Carpeta sin audios HRSxx/MINxx" : "Configurado";
    }

    private void BtnHourFolder_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder picker is disposed by using. Cancelling returns with no change. On
        // OK, the path goes into the textbox and the config, is saved, and then the stats are
        // recounted.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Elegí la carpeta con los audios HRSxx/MINxx" };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        TxtHourFolder.Text = dlg.SelectedPath;
        StreamBoss.Services.AdvancedSchedulerService.Instance.HourAnnouncer.FolderPath = dlg.SelectedPath;
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveHourAnnouncer();
        RefreshHourStats();
    }

    private void ChkHourActive_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the save while LoadHourAnnouncerUI is writing the checkbox.
        if (_loadingHourUI) return;
        StreamBoss.Services.AdvancedSchedulerService.Instance.HourAnnouncer.Active = ChkHourActive.IsChecked == true;
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveHourAnnouncer();
    }

    private void CboHourEntry_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingHourUI) return;
        // Index 0 maps back to WaitForCleanTransition = true, mirroring LoadHourAnnouncerUI.
        StreamBoss.Services.AdvancedSchedulerService.Instance.HourAnnouncer.WaitForCleanTransition = CboHourEntry.SelectedIndex == 0;
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveHourAnnouncer();
    }

    private void BtnHourTest_Click(object sender, RoutedEventArgs e)
    {
        // Fires an announcement for the current clock time right away.
        StreamBoss.Services.AdvancedSchedulerService.Instance.TriggerHourAnnouncement(DateTime.Now);
    }

    // ─── Pisadores ────────────────────────────────────────────────────────
    private void LoadLinerUI()
    {
        // The volume is stored as a 0..1 fraction and shown as 0..100 on the slider. The duck
        // percent is bucketed: up to 10 gives index 0, up to 25 gives 1, up to 50 gives 2, and
        // anything higher gives 3. A stored 30 shows index 2, and SaveLinerFromUI would then write
        // 50.
        _loadingLinerUI = true;
        var liner = StreamBoss.Services.AdvancedSchedulerService.Instance.Liner;
        TxtLinerFolder.Text = liner.FolderPath;
        ChkLinerActive.IsChecked = liner.Active;
        TxtLinerEveryN.Text = liner.EveryNSongs.ToString();
        SliderLinerVolume.Value = liner.LinerVolume * 100;
        CboLinerDuck.SelectedIndex = liner.DuckToPercent switch
        {
            <= 10 => 0,
            <= 25 => 1,
            <= 50 => 2,
            _ => 3
        };
        _loadingLinerUI = false;
        RefreshLinerFileCount();
        RefreshLinerStatusText();
    }

    private void RefreshLinerFileCount()
    {
        TxtLinerFileCount.Text = $"{StreamBoss.Services.AdvancedSchedulerService.Instance.GetLinerFileCount()} pisadores";
    }

    private void RefreshLinerStatusText()
    {
        var liner = StreamBoss.Services.AdvancedSchedulerService.Instance.Liner;
        // An empty folder takes precedence over the Active flag in the status text.
        TxtLinerStatus.Text = string.IsNullOrEmpty(liner.FolderPath) ? "Selecciona una carpeta para comenzar" :
            liner.Active ? "Pisadores activos" : "Configurado (inactivo)";
        // Both the last-played line and the history text come from the single
        // LastPlayedName/LastPlayedAt pair. A null name shows the placeholders.
        TxtLinerLastPlayed.Text = liner.LastPlayedName is null
            ? "Todavía no se ha reproducido ningún pisador."
            : $"Último: {liner.LastPlayedName} — {liner.LastPlayedAt:HH:mm}";
        TxtLinerHistory.Text = liner.LastPlayedName is null ? "Sin reproducciones." : $"{liner.LastPlayedName} a las {liner.LastPlayedAt:HH:mm}";
    }

    private void BtnLinerFolder_Click(object sender, RoutedEventArgs e)
    {
        // Same picker flow as the hour folder: on OK, store and save the path, then refresh the
        // file count and status.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Elegí la carpeta de pisadores" };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        TxtLinerFolder.Text = dlg.SelectedPath;
        StreamBoss.Services.AdvancedSchedulerService.Instance.Liner.FolderPath = dlg.SelectedPath;
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveLiner();
        RefreshLinerFileCount();
        RefreshLinerStatusText();
    }

    private void ChkLinerActive_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while LoadLinerUI sets the checkbox. Otherwise the flag is saved and the status
        // text is refreshed.
        if (_loadingLinerUI) return;
        StreamBoss.Services.AdvancedSchedulerService.Instance.Liner.Active = ChkLinerActive.IsChecked == true;
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveLiner();
        RefreshLinerStatusText();
    }

    /// <summary>
    /// Every N is accepted only as a positive integer. "0", "-3" or "abc" keep the previous value
    /// even though the textbox still shows the typed text. The slider value is divided by 100 to
    /// get the volume fraction. Duck index 0, 1 and 2 map to 10, 25 and 50, and any other index
    /// maps to 75.
    /// </summary>
    private void SaveLinerFromUI()
    {
        if (_loadingLinerUI) return;
        var l = StreamBoss.Services.AdvancedSchedulerService.Instance.Liner;
        if (int.TryParse(TxtLinerEveryN.Text.Trim(), out int n) && n > 0) l.EveryNSongs = n;
        l.LinerVolume = SliderLinerVolume.Value / 100.0;
        l.DuckToPercent = CboLinerDuck.SelectedIndex switch { 0 => 10, 1 => 25, 2 => 50, _ => 75 };
        StreamBoss.Services.AdvancedSchedulerService.Instance.SaveLiner();
    }

    private void BtnLinerTest_Click(object sender, RoutedEventArgs e)
    {
        // Plays a liner immediately through the service.
        StreamBoss.Services.AdvancedSchedulerService.Instance.TriggerLiner();
    }

    // ─── Clima ────────────────────────────────────────────────────────────
    private void RefreshWeatherVoicesList()
    {
        // Clearing the items drops the selection, so after a refresh the first voice gets selected
        // if any exist. LoadWeatherUI can then pick the configured voice.
        CboWeatherVoice.Items.Clear();
        foreach (var v in StreamBoss.Services.WeatherVoiceService.GetAvailableVoices())
            CboWeatherVoice.Items.Add(v);
        if (CboWeatherVoice.Items.Count > 0 && CboWeatherVoice.SelectedIndex < 0)
            CboWeatherVoice.SelectedIndex = 0;
    }

    private void TxtWeatherRefreshVoices_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        RefreshWeatherVoicesList();
    }

    private void LoadWeatherUI()
    {
        // The flag keeps any save handlers reached through these control updates from writing
        // half-loaded values back.
        _loadingWeatherUI = true;
        var cfg = StreamBoss.Services.WeatherVoiceService.Instance.Config;
        ChkWeatherActive.IsChecked = cfg.Active;
        // TimeSpan format hh\:mm shows 8:30 as "08:30", which SaveWeatherFromUI can parse back.
        TxtWeatherFrom.Text = cfg.TimeStart.ToString(@"hh\:mm");
        TxtWeatherTo.Text = cfg.TimeEnd.ToString(@"hh\:mm");
        CboWeatherEntry.SelectedIndex = cfg.WaitForCleanTransition ? 0 : 1;
        CboWeatherUnit.SelectedIndex = cfg.UseFahrenheit ? 1 : 0;
        SliderWeatherRate.Value = cfg.VoiceRate;
        // The voice is matched by exact string. If the configured name is not in the list, the
        // current selection stays as it is.
        if (!string.IsNullOrEmpty(cfg.VoiceName))
        {
            for (int i = 0; i < CboWeatherVoice.Items.Count; i++)
            {
                if ((string?)CboWeatherVoice.Items[i] == cfg.VoiceName)
                {
                    CboWeatherVoice.SelectedIndex = i;
                    break;
                }
            }
        }
        // Days is indexed Monday first (0) through Sunday (6), the same order as the checkboxes.
        var d = cfg.Days;
        ChkWLun.IsChecked = d[0]; ChkWMar.IsChecked = d[1]; ChkWMie.IsChecked = d[2];
        ChkWJue.IsChecked = d[3]; ChkWVie.IsChecked = d[4]; ChkWSab.IsChecked = d[5]; ChkWDom.IsChecked = d[6];
        TxtWeatherTemplate.Text = cfg.Template;
        TxtWeatherLocationStatus.Text = string.IsNullOrEmpty(cfg.CityName)
            ? "No hay una ubicación seleccionada."
            : "Ubicación: " + cfg.CityName;
        TxtWeatherStatus.Text = string.IsNullOrEmpty(cfg.CityName) ? "Configura una ciudad para comenzar" : cfg.CityName;
        // A null LastReportText shows the placeholder.
        TxtWeatherReport.Text = cfg.LastReportText ?? "Sin reportes generados.";
        _loadingWeatherUI = false;
    }

    private void SaveWeatherFromUI()
    {
        // Unparseable From/To texts keep the previous times. A null voice selection keeps the
        // previous voice. The rate is truncated to an int. Days is always replaced by a new
        // seven-element array. A blank template is ignored. The same mutated config object is then
        // passed to UpdateSettings.
        if (_loadingWeatherUI) return;
        var cfg = StreamBoss.Services.WeatherVoiceService.Instance.Config;
        cfg.Active = ChkWeatherActive.IsChecked == true;
        if (TimeSpan.TryParse(TxtWeatherFrom.Text.Trim(), out var ts1)) cfg.TimeStart = ts1;
        if (TimeSpan.TryParse(TxtWeatherTo.Text.Trim(), out var ts2)) cfg.TimeEnd = ts2;
        cfg.WaitForCleanTransition = CboWeatherEntry.SelectedIndex == 0;
        cfg.UseFahrenheit = CboWeatherUnit.SelectedIndex == 1;
        cfg.VoiceName = CboWeatherVoice.SelectedItem as string ?? cfg.VoiceName;
        cfg.VoiceRate = (int)SliderWeatherRate.Value;
        cfg.Days = new[]
        {
            ChkWLun.IsChecked == true, ChkWMar.IsChecked == true, ChkWMie.IsChecked == true,
            ChkWJue.IsChecked == true, ChkWVie.IsChecked == true, ChkWSab.IsChecked == true, ChkWDom.IsChecked == true
        };
        if (!string.IsNullOrWhiteSpace(TxtWeatherTemplate.Text))
            cfg.Template = TxtWeatherTemplate.Text;
        StreamBoss.Services.WeatherVoiceService.Instance.UpdateSettings(cfg);
    }

    private void ChkWeatherActive_Changed(object sender, RoutedEventArgs e)
    {
        // Saves the whole weather form, not just the Active flag.
        SaveWeatherFromUI();
    }

    private async void BtnWeatherSearch_Click(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace query returns before any search.
        string q = TxtWeatherCityQuery.Text.Trim();
        if (string.IsNullOrEmpty(q)) return;
        // The results are kept in a field so the selection handler can map a combo index back to a
        // city. The combo items are added in the same order, so indices line up.
        _weatherSearchResults = await StreamBoss.Services.WeatherVoiceService.Instance.SearchCityAsync(q);
        CboWeatherCityResults.Items.Clear();
        foreach (var c in _weatherSearchResults)
            CboWeatherCityResults.Items.Add(c.Display);
        // With no results the combo stays empty. Otherwise selecting index 0 raises
        // SelectionChanged, which sets the first city at once.
        if (_weatherSearchResults.Count == 0)
            System.Windows.MessageBox.Show("No se encontraron ciudades con ese nombre.", "Buscar ciudad", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            CboWeatherCityResults.SelectedIndex = 0;
    }

    private void CboWeatherCityResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        int idx = CboWeatherCityResults.SelectedIndex;
        // Items.Clear during a new search can raise a selection change with index -1. This check
        // ignores that, and any index beyond the current results.
        if (idx < 0 || idx >= _weatherSearchResults.Count) return;
        StreamBoss.Services.WeatherVoiceService.Instance.SetCity(_weatherSearchResults[idx]);
    }
}
