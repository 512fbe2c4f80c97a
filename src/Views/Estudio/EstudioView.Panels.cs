/*
 * Part of the EstudioView partial class that drives its side panels: AutoDJ queues, library
 * search, encoder and listener status, radio relay settings and a folder browser. Each panel is
 * rebuilt in code by clearing a container and adding new elements, so its contents always reflect
 * the latest state of the shared services read at that moment. The panels share view state held
 * elsewhere in the class, such as the activity log list, the last on-air flag, the relay loading
 * guard, the seven day toggles and the current browser path. Stats and relay notifications can
 * arrive off the UI thread, so both hop onto the view's Dispatcher before touching any element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.ViewModels;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView
{
    // ── AutoDJ queue helpers ──────────────────────────────────────────────────

    private void ApplyGenreQueue(bool replace)
    {
        // The rotation is only changed for a positive integer: "3" sets it to 3, while "0", "-1"
        // or "abc" leave the previous value, which then shapes the queue built below.
        if (int.TryParse(TxtGenreRepeat.Text, out int rot) && rot > 0)
            AutoDjFolderService.Instance.GenreRepeatRotation = rot;

        // An empty result means there are no genre rules; the user is told and the AutoDJ engine
        // is left untouched.
        var items = AutoDjFolderService.Instance.BuildQueueFromGenreRules();
        if (items.Count == 0)
        {
            MessageBox.Show("Agrega al menos una regla de género primero.", "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ApplyQueueToAutoDj(items, replace);
    }

    private void BtnFolderAddToList_Click(object sender, RoutedEventArgs e) => ApplyFolderQueue(replace: false);
    private void BtnFolderReplacePending_Click(object sender, RoutedEventArgs e) => ApplyFolderQueue(replace: true);

    private void ApplyFolderQueue(bool replace)
    {
        // Same pattern as the genre queue: an empty list means no folders are configured, so the
        // user is warned and nothing is queued.
        var items = AutoDjFolderService.Instance.BuildQueueFromFolderRules();
        if (items.Count == 0)
        {
            MessageBox.Show("Agrega al menos una carpeta musical primero.", "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ApplyQueueToAutoDj(items, replace);
    }

    /// <summary>
    /// Shared by the genre and folder paths so both treat replace and enable the same way, and both
    /// refresh the queue preview and AutoDJ status afterwards.
    /// </summary>
    private void ApplyQueueToAutoDj(List<PlaylistItem> items, bool replace)
    {
        var engine = RadioEngineService.Instance.AutoDJ;

        // Clearing first makes replace swap out every pending track; without replace the new items
        // land after what is already queued.
        if (replace)
            engine.ClearQueue();

        // A running engine only gets the items appended, keeping its current deck and transition;
        // a stopped engine is started with them instead.
        if (engine.IsEnabled)
        {
            engine.Append(items);
        }
        else
        {
            // Maps the transition combo index to the value passed to Enable: 0→0, 1→2, 2→4, 3→8,
            // 4→12. Any other index, including -1 when nothing is selected, falls back to 2.
            int transition = CboTransicion.SelectedIndex switch { 0 => 0, 1 => 2, 2 => 4, 3 => 8, 4 => 12, _ => 2 };
            // Passes "A" only while deck A is playing; in every other case, including both decks
            // idle, "B" is passed.
            string preferDeck = _deckA.IsPlaying ? "A" : "B";
            engine.Enable(items, preferDeck, transition);
        }

        RenderAutoDjQueuePreview();
        RefreshAutoDjStatus();
    }

    /// <summary>
    /// Shows only a count line, not the individual tracks, so it has to be called again after any
    /// queue change to stay current.
    /// </summary>
    private void RenderAutoDjQueuePreview()
    {
        PanelAutoDjQueue.Children.Clear();
        var engine = RadioEngineService.Instance.AutoDJ;

        if (engine.QueueCount == 0)
        {
            PanelAutoDjQueue.Children.Add(new TextBlock
            {
                Text                = "No hay pistas pendientes en la lista.",
                FontSize            = 12,
                Foreground          = (TryFindResource("BrTextMuted")          as Brush) ?? Brushes.Gray,
                Opacity             = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            return;
        }

        PanelAutoDjQueue.Children.Add(new TextBlock
        {
            Text       = $"{engine.QueueCount} pista(s) preparada(s) en la cola.",
            FontSize   = 12,
            Foreground = Brushes.White
        });
    }

    // ── Library search ────────────────────────────────────────────────────────

    private void RefreshLibraryGenres()
    {
        // Detaching the handler stops Items.Clear and SelectedIndex = 0 from each firing a library
        // search while the list is rebuilt; it is reattached once the list is complete.
        CboLibraryGenre.SelectionChanged -= CboLibraryGenre_SelectionChanged;
        CboLibraryGenre.Items.Clear();
        // Index 0 is always the "all genres" entry, which RunLibrarySearch relies on to skip genre
        // filtering.
        CboLibraryGenre.Items.Add("Todos los géneros");

        // Builds the list from the songs themselves, so blank genres are dropped, duplicates
        // collapse to one entry and the rest are sorted alphabetically.
        var genres = _libraryDb.GetAllSongs()
            .Select(s => s.Genre)
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct()
            .OrderBy(g => g)
            .ToList();

        foreach (var g in genres) CboLibraryGenre.Items.Add(g);
        CboLibraryGenre.SelectedIndex = 0;
        CboLibraryGenre.SelectionChanged += CboLibraryGenre_SelectionChanged;
    }

    private void TxtLibrarySearch_TextChanged(object sender, TextChangedEventArgs e) => RunLibrarySearch();
    private void CboLibraryGenre_SelectionChanged(object sender, SelectionChangedEventArgs e) => RunLibrarySearch();

    private void RunLibrarySearch()
    {
        // A null or whitespace-only box becomes an empty query, which lists the whole library
        // instead of searching it.
        string query = TxtLibrarySearch.Text?.Trim() ?? "";

        IEnumerable<Song> results = string.IsNullOrEmpty(query)
            ? _libraryDb.GetAllSongs()
            : _libraryDb.SearchSongs(query);

        // Index 0 is the "all genres" entry, so filtering only applies from index 1 on, matching
        // the genre string exactly.
        if (CboLibraryGenre.SelectedIndex > 0 && CboLibraryGenre.SelectedItem is string genre)
            results = results.Where(s => s.Genre == genre);

        // Results are capped at 20 rows, and the count label shows this capped number: 35 matches
        // display as "20 resultados".
        var list = results.Take(20).ToList();

        // Pluralises on the capped count: 1 gives "1 resultado", while 0 or 20 give "0 resultados"
        // or "20 resultados".
        TxtLibraryCount.Text = $"{list.Count} resultado{(list.Count == 1 ? "" : "s")}";
        PanelLibraryResults.Children.Clear();

        if (list.Count == 0)
        {
            // The empty message depends on the query: with no search text an empty result means an
            // empty library, so the user is prompted to import audio.
            PanelLibraryResults.Children.Add(new TextBlock
            {
                Text                = string.IsNullOrEmpty(query) ? "Importa tus primeros audios para comenzar." : "Sin resultados.",
                Foreground          = (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray,
                FontSize            = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 16, 0, 16)
            });
            return;
        }

        foreach (var song in list)
            PanelLibraryResults.Children.Add(BuildLibraryRow(song));
    }

    /// <summary>
    /// The star column holds title and artist and trims long titles; the two auto columns hold the
    /// deck buttons at their natural width.
    /// </summary>
    private Border BuildLibraryRow(Song song)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textPanel = new StackPanel();
        textPanel.Children.Add(new TextBlock
        {
            Text = song.Title, FontSize = 12, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.White
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = song.Artist, FontSize = 10,
            Foreground = (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray
        });
        grid.Children.Add(textPanel);

        var btnA = new Button { Content = "→ A", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), FontSize = 10 };
        // Each lambda captures its own song, so the row loads that song's file into the chosen
        // deck regardless of later searches.
        btnA.Click += (_, _) => RadioEngineService.Instance.LoadDeck("A", song.FilePath);
        Grid.SetColumn(btnA, 1);
        grid.Children.Add(btnA);

        var btnB = new Button { Content = "→ B", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(6, 0, 0, 0), FontSize = 10 };
        btnB.Click += (_, _) => RadioEngineService.Instance.LoadDeck("B", song.FilePath);
        Grid.SetColumn(btnB, 2);
        grid.Children.Add(btnB);

        return new Border { Child = grid };
    }

    private void TxtBibliotecaVerCompleta_Click(object sender, MouseButtonEventArgs e)
        => AppState.RequestNavigation("MediaLibrary");

    // ── Encoder panel ─────────────────────────────────────────────────────────

    private void RefreshEncoderStatus()
    {
        // Every label here is derived from AppState.IsOnAir and the active server settings, so
        // calling it again fully resyncs the encoder panel.
        var cfg = AppSettingsService.Instance.Current;
        bool onAir = AppState.IsOnAir;

        TxtEncoderState.Text = onAir ? "Conectado" : "Desconectado";
        TxtEncoderState.Foreground = onAir
            ? new SolidColorBrush(Color.FromRgb(34, 197, 94))
            : Brushes.White;

        // Only one destination is counted, shown as 1 / 1 on air and 0 / 1 off air.
        TxtEncoderDestinos.Text = onAir ? "1 / 1" : "0 / 1";

        // With no host configured, a fixed placeholder text is shown instead of host, port and
        // type.
        bool hasServer = !string.IsNullOrWhiteSpace(cfg.ActiveServerHost);
        TxtEncoderHost.Text = hasServer
            ? $"{cfg.ActiveServerHost}:{cfg.ActiveServerPort} · {cfg.ActiveServerType}"
            : "Sin host:— · DJ SHOUTcast";

        TxtEncoderCounter.Text = onAir
            ? $"{AppState.Listeners} oyente(s)"
            : "Sin contador configurado";

        BtnEncoderConnect.Content = onAir ? "Desconectar" : "Conectar";

        // Zero listeners on air shows the dash placeholder, as off air does; above zero the count
        // uses group separators, for example 1,250.
        TxtStatusListeners.Text = onAir && AppState.Listeners > 0
            ? $"{AppState.Listeners:N0} oyentes"
            : "— oyentes";

        RefreshLiveListeners();
    }

    private void RefreshLiveListeners()
    {
        // Off air the stored listener list is ignored and an empty list is used, so stale entries
        // never show after disconnecting.
        var listeners = AppState.IsOnAir ? AppState.ConnectedListeners : new List<ConnectedListener>();

        TxtListenersSub.Text = listeners.Count > 0 ? $"{listeners.Count} en línea" : "";

        PanelListenersLive.Children.Clear();
        if (listeners.Count == 0)
        {
            PanelListenersLive.Children.Add(new TextBlock
            {
                Text = AppState.IsOnAir ? "Sin oyentes conectados." : "Conéctate para ver oyentes en vivo.",
                FontSize = 11,
                Foreground = (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray,
                Opacity = 0.6
            });
            return;
        }

        // At most nine rows are drawn, while the subtitle above still reports the full online
        // count.
        foreach (var listener in listeners.Take(9))
            PanelListenersLive.Children.Add(BuildListenerRow(listener));
    }

    /// <summary>
    /// Fixed 20-unit flag column, a stretching country column that trims with an ellipsis, and an
    /// auto-sized duration column.
    /// </summary>
    private Grid BuildListenerRow(ConnectedListener listener)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flagText = new TextBlock { Text = listener.Flag, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        var countryText = new TextBlock
        {
            Text = listener.Country,
            FontSize = 11,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var durationText = new TextBlock
        {
            Text = $"{listener.Duration:mm\\:ss}",
            FontSize = 10,
            Foreground = (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center
        };

        Grid.SetColumn(flagText, 0);
        Grid.SetColumn(countryText, 1);
        Grid.SetColumn(durationText, 2);

        row.Children.Add(flagText);
        row.Children.Add(countryText);
        row.Children.Add(durationText);

        return row;
    }

    private void OnStatsRefreshed()
    {
        // Stats notifications may come from another thread, so all UI work is queued onto the
        // view's dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            RefreshEncoderStatus();
            // Log on/off transitions
            if (AppState.IsOnAir != _lastOnAir)
            {
                // Comparing against the stored flag means repeated refreshes in the same state log
                // nothing; only a change adds an entry.
                _lastOnAir = AppState.IsOnAir;
                LogActivity(_lastOnAir ? "Encoder conectado" : "Encoder desconectado");
            }
        });
    }

    private void LogActivity(string text)
    {
        // Newest entries go first and the list is trimmed to 20, so the 21st insert drops the
        // oldest; the panel is then rebuilt from the whole list.
        _activityLog.Insert(0, $"{DateTime.Now:HH:mm}  {text}");
        if (_activityLog.Count > 20) _activityLog.RemoveAt(_activityLog.Count - 1);

        PanelEncoderActivity.Children.Clear();
        foreach (var entry in _activityLog)
            PanelEncoderActivity.Children.Add(new TextBlock
            {
                Text = entry, FontSize = 11, Margin = new Thickness(0, 0, 0, 3),
                Foreground = (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray
            });
    }

    private void BtnEncoderConnect_Click(object sender, RoutedEventArgs e)
    {
        // Connecting is delegated to the main window's view model command; if its DataContext is
        // not a MainViewModel the click does nothing.
        if (Application.Current?.MainWindow?.DataContext is MainViewModel vm)
            vm.ToggleOnAirCommand.Execute(null);
    }

    private void TxtEncoderConfigurar_Click(object sender, MouseButtonEventArgs e)
        => AppState.RequestNavigation("Settings");

    // ── Relay panel ───────────────────────────────────────────────────────────

    private void BuildRelayDayToggles()
    {
        PanelRelayDays.Children.Clear();
        // Creates one toggle per day, indexed 0 to 6 in both DayLabels and _relayDayButtons, and
        // every check change saves the relay settings at once.
        for (int i = 0; i < 7; i++)
        {
            var btn = new ToggleButton
            {
                Content  = DayLabels[i],
                FontSize = 10,
                Margin   = new Thickness(2, 0, 0, 0),
                Padding  = new Thickness(0, 6, 0, 6)
            };
            btn.Checked   += (_, _) => SaveRelayFields();
            btn.Unchecked += (_, _) => SaveRelayFields();
            _relayDayButtons[i] = btn;
            PanelRelayDays.Children.Add(btn);
        }
    }

    private void LoadRelayFields()
    {
        // Sin esta guarda, cada IsChecked de abajo dispara SaveRelayFields con los días aún sin cargar.
        _loadingRelayUI = true;
        var r = RadioRelayService.Instance;
        TxtRelayName.Text           = r.Name;
        TxtRelayUrl.Text            = r.Url;
        // The service stores volume as a fraction while the slider uses 0 to 100, so 0.75 shows as
        // 75.
        SliderRelayVolume.Value     = r.Volume * 100;
        ChkRelayReconnect.IsChecked = r.AutoReconnect;
        ChkRelaySchedule.IsChecked  = r.Schedule.Enabled;
        // Times are shown as hours and minutes, so a start of 8:30 appears as "08:30".
        TxtRelayStartTime.Text      = r.Schedule.Start.ToString(@"hh\:mm");
        TxtRelayEndTime.Text        = r.Schedule.End.ToString(@"hh\:mm");
        for (int i = 0; i < 7; i++)
            _relayDayButtons[i].IsChecked = r.Schedule.Days.Length > i && r.Schedule.Days[i];
        _loadingRelayUI = false;
    }

    private void SaveRelayFields()
    {
        // Skips writing while LoadRelayFields is filling the controls, so half-loaded values are
        // never saved back.
        if (_loadingRelayUI) return;
        var r      = RadioRelayService.Instance;
        r.Name           = TxtRelayName.Text.Trim();
        r.Url            = TxtRelayUrl.Text.Trim();
        r.Volume         = (float)(SliderRelayVolume.Value / 100.0);
        r.AutoReconnect  = ChkRelayReconnect.IsChecked == true;
        r.Schedule.Enabled = ChkRelaySchedule.IsChecked == true;
        // Unparseable time text keeps the previously stored time rather than resetting it.
        if (TimeSpan.TryParse(TxtRelayStartTime.Text, out var s)) r.Schedule.Start = s;
        if (TimeSpan.TryParse(TxtRelayEndTime.Text,   out var en)) r.Schedule.End   = en;
        for (int i = 0; i < 7; i++)
            r.Schedule.Days[i] = _relayDayButtons[i].IsChecked == true;
        // Every field is written back and persisted on each call, so any single change saves the
        // whole relay configuration.
        r.Save();
    }

    private void SliderRelayVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Volume goes to the service immediately without saving; the null check covers the handler
        // running before the percentage label is available.
        RadioRelayService.Instance.Volume = (float)(e.NewValue / 100.0);
        if (TxtRelayVolVal != null) TxtRelayVolVal.Text = $"{(int)e.NewValue}%";
    }

    private void BtnRelayStart_Click(object sender, RoutedEventArgs e)
    {
        // Saving first keeps the user's edits even when the start is refused for a missing URL.
        SaveRelayFields();
        if (string.IsNullOrWhiteSpace(TxtRelayUrl.Text))
        {
            MessageBox.Show("Ingresa la URL del streaming a retransmitir.", "Retransmitir otra radio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        RadioRelayService.Instance.Start();
    }

    private void BtnRelayStop_Click(object sender, RoutedEventArgs e)
        => RadioRelayService.Instance.Stop();

    private void ChkRelaySchedule_Changed(object sender, RoutedEventArgs e) => SaveRelayFields();

    private void BtnRelayAddSchedule_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing after the save makes the schedule state label reflect the new times and days
        // before the confirmation appears.
        SaveRelayFields();
        RefreshRelayUI();
        MessageBox.Show("Programación guardada.", "Retransmitir otra radio", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnRelayStateChanged()
    {
        // Relay state changes can be raised off the UI thread, so the refresh is queued on the
        // dispatcher.
        Dispatcher.InvokeAsync(RefreshRelayUI);
    }

    private void RefreshRelayUI()
    {
        var r = RadioRelayService.Instance;
        TxtRelayStatus.Text        = r.StatusText;
        TxtRelayScheduleState.Text = r.NextScheduleText();

        // Start and Stop are enabled as opposites, so only the action valid for the current state
        // can be clicked.
        bool running = r.IsRelaying;
        BadgeRelayState.Background = new SolidColorBrush(
            running ? Color.FromArgb(60, 139, 92, 246) : Color.FromArgb(50, 42, 42, 85));
        var stateBrush = running
            ? new SolidColorBrush(Color.FromRgb(167, 139, 250))
            : (TryFindResource("BrTextMuted") as Brush) ?? Brushes.Gray;
        TxtRelayState.Text       = running ? "EN VIVO" : "DETENIDA";
        TxtRelayState.Foreground = stateBrush;
        DotRelayState.Fill       = stateBrush;

        BtnRelayStart.IsEnabled = !running;
        BtnRelayStop.IsEnabled  = running;
    }

    // ── File browser ──────────────────────────────────────────────────────────

    private void InitFileBrowser()
    {
        BuildQuickAccessPanel();
        // The browser always opens on the desktop folder; the quick-access list starts with
        // nothing highlighted.
        NavigateBrowser(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    private void BuildQuickAccessPanel()
    {
        PanelQuickAccess.Children.Clear();

        // A null path marks the entry that lists drives instead of opening a folder.
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Este equipo",   "\uE977", null));
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Escritorio",    "\uE7C5",
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Descargas",     "\uE896", GetDownloadsFolder()));
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Documentos",    "\uE8A5",
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)));
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Música",        "\uEC4F",
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)));
        PanelQuickAccess.Children.Add(BuildQuickAccessRow("Vídeos",        "\uE8B2",
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)));
    }

    /// <summary>
    /// Environment.SpecialFolder has no Downloads member, so the path is built from the user
    /// profile folder plus "Downloads".
    /// </summary>
    private static string GetDownloadsFolder()
        => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private Border BuildQuickAccessRow(string label, string glyph, string? path)
    {
        var row = new Border
        {
            Padding      = new Thickness(8, 7, 8, 7),
            CornerRadius = new CornerRadius(6),
            Cursor       = Cursors.Hand,
            Margin       = new Thickness(0, 0, 0, 2),
            Background   = Brushes.Transparent
        };

        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(new TextBlock
        {
            Text       = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize   = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(167, 139, 250)),
            Margin     = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        inner.Children.Add(new TextBlock
        {
            Text              = label,
            FontSize          = 12,
            Foreground        = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Child = inner;

        // Only one quick-access row stays highlighted: the previous one is reset to transparent
        // before this row is marked and remembered.
        row.MouseLeftButtonDown += (_, e) =>
        {
            if (_selectedQuickAccessBtn != null)
                _selectedQuickAccessBtn.Background = Brushes.Transparent;
            row.Background = new SolidColorBrush(Color.FromArgb(60, 124, 58, 237));
            _selectedQuickAccessBtn = row;

            if (path == null)
                ShowDrivesView();
            else
                NavigateBrowser(path);

            // Marking the event handled stops the click from bubbling further up.
            e.Handled = true;
        };

        return row;
    }

    private void ShowDrivesView()
    {
        // An empty current path is the marker for the drives view; BtnBrowserUp_Click returns
        // early when it sees it.
        _currentBrowserPath = "";
        TxtBrowserPath.Text        = "Este equipo";
        TxtBrowserPathCompact.Text = "Este equipo";
        ImgBrowserPathIcon.Source  = null;
        PanelBrowserItems.Children.Clear();

        foreach (var drive in System.IO.DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped, since their volume label and contents cannot
            // be read.
            if (!drive.IsReady) continue;
            // A drive with a label shows as "Data (D:)"; one without shows just "D:".
            string label = string.IsNullOrEmpty(drive.VolumeLabel)
                ? drive.Name.TrimEnd('\\')
                : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
            PanelBrowserItems.Children.Add(BuildBrowserRow(label, drive.Name, isFolder: true, isDrive: true));
        }
    }

    private void BtnBrowserUp_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentBrowserPath)) return;
        // At a root such as "C:\" the path equals its root, so going up returns to the drives
        // view; "C:\Music\Rock" goes to "C:\Music" after trailing separators are trimmed.
        var parent = System.IO.Path.GetPathRoot(_currentBrowserPath) == _currentBrowserPath
            ? null
            : System.IO.Directory.GetParent(_currentBrowserPath.TrimEnd('\\', '/'));
        if (parent != null)
            NavigateBrowser(parent.FullName);
        else
            ShowDrivesView();
    }
}
