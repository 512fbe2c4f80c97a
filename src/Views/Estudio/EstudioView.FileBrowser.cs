/*
 * Lists a folder's subfolders and audio files as clickable rows, lets those files be queued,
 * loaded into a deck, added to the library or to playlists, and accepts them again as Windows file
 * drops on the decks. NavigateBrowser rebuilds PanelBrowserItems from rows made by
 * BuildBrowserRow, and folder rows call it back to go deeper, while _currentBrowserPath remembers
 * the shown folder for the folder import. File rows share _browserDragStart between their mouse
 * handlers to tell a drag from a click, and the native drag they start ends in HandleDeckDrop. The
 * same partial also holds the modal text prompt used by the menus and the import, the Programacion
 * setup that wires scheduler, recording, weather and liner controls, and index-based switching for
 * the top and Programacion tabs.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView : UserControl
{
    /// <summary>
    /// The path and the labels are updated before listing, so even when the folder cannot be read,
    /// _currentBrowserPath holds that path and the folder import will target it.
    /// </summary>
    void NavigateBrowser(string path)
    {
        _currentBrowserPath = path;
        TxtBrowserPath.Text = path;
        TxtBrowserPathCompact.Text = path;
        ImgBrowserPathIcon.Source = ShellIconHelper.GetFolderIcon();
        // Clearing happens outside the try so that an error message never appears under rows from
        // the previous folder.
        PanelBrowserItems.Children.Clear();

        try
        {
            // Folders come first, ordered by their full path string with the default string
            // comparer, followed by the files in the same order.
            var dirs = Directory.GetDirectories(path).OrderBy(d => d);
            foreach (var dir in dirs)
                PanelBrowserItems.Children.Add(BuildBrowserRow(Path.GetFileName(dir), dir, isFolder: true));

            // A file is shown only if its lowercased extension, including the leading dot as
            // Path.GetExtension returns it, is in AudioExtensions, so that set must hold entries
            // in that form.
            var files = Directory.GetFiles(path)
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f);
            foreach (var file in files)
                PanelBrowserItems.Children.Add(BuildBrowserRow(Path.GetFileName(file), file, isFolder: false));

            // The placeholder appears only when there are no subfolders and no matching audio;
            // non-audio files do not count toward it.
            if (PanelBrowserItems.Children.Count == 0)
                PanelBrowserItems.Children.Add(new TextBlock
                {
                    Text = "Carpeta vacía (sin subcarpetas ni audio compatible).",
                    FontSize = 11,
                    Margin = new Thickness(8),
                    Foreground = (Brush)(TryFindResource("BrTextMuted") ?? Brushes.Gray),
                });
        }
        catch (Exception ex)
        {
            // If GetFiles fails after the folders were added, this message is appended below the
            // folder rows that are already listed.
            PanelBrowserItems.Children.Add(new TextBlock
            {
                Text = "No se pudo abrir esta carpeta: " + ex.Message,
                FontSize = 11,
                Margin = new Thickness(8),
                Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            });
        }
    }

    /// <summary>
    /// Builds one row: an icon and a name in a star column, plus, for files only, a "+" button in
    /// an auto-width column. isDrive only changes the icon, and whether a click navigates depends
    /// solely on isFolder.
    /// </summary>
    Border BuildBrowserRow(string name, string fullPath, bool isFolder, bool isDrive = false)
    {
        var row = new Border
        {
            Padding = new Thickness(8, 7, 8, 7), CornerRadius = new CornerRadius(4),
            Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent,
        };
        // The hover brush falls back to transparent when the resource is missing, so the row then
        // shows no hover effect.
        row.MouseEnter += (_, _) => row.Background = (Brush)(TryFindResource("BrCardHover") ?? Brushes.Transparent);
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new Image
        {
            Width = 17, Height = 17, Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Source = isDrive ? ShellIconHelper.GetDriveIcon(fullPath)
                   : isFolder ? ShellIconHelper.GetFolderIcon()
                              : ShellIconHelper.GetFileIcon(Path.GetExtension(fullPath)),
        };
        nameStack.Children.Add(icon);
        nameStack.Children.Add(new TextBlock
        {
            Text = name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Foreground = isFolder ? Brushes.White : (Brush)(TryFindResource("BrTextMuted") ?? Brushes.Gray),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(nameStack, 0);
        grid.Children.Add(nameStack);
        row.Child = grid;

        // Folder rows stop here, with no add button, context menu, drag or double-click, and a
        // left click navigates into them.
        if (isFolder)
        {
            row.MouseLeftButtonUp += (_, _) => NavigateBrowser(fullPath);
            return row;
        }

        var addBtn = new Button
        {
            Content = "+", FontSize = 14, FontWeight = FontWeights.Bold, Padding = new Thickness(9, 0, 9, 3),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = (Brush)(TryFindResource("BrTextMuted") ?? Brushes.Gray),
            Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Agregar a la lista de reproducción",
        };
        // Appends a one-item array to the AutoDJ queue, using the file name without its extension
        // as the title, then redraws the queue preview; marking the event handled stops the
        // button's Click from bubbling further up.
        addBtn.Click += (_, e) =>
        {
            RadioEngineService.Instance.AutoDJ.Append(new[]
            {
                new PlaylistItem { FilePath = fullPath, Title = Path.GetFileNameWithoutExtension(fullPath) },
            });
            RenderAutoDjQueuePreview();
            e.Handled = true;
        };
        Grid.SetColumn(addBtn, 1);
        grid.Children.Add(addBtn);
        // The context menu is built once per row and captures this file's path.
        row.ContextMenu = BuildFileContextMenu(fullPath);

        // Disparador de arrastre: al superar la distancia mínima de arrastre del sistema con el
        // botón sostenido arranca un arrastre nativo de archivo de Windows, que las zonas de los
        // decks reciben como cualquier otro archivo soltado.
        row.PreviewMouseLeftButtonDown += (_, e) =>
            _browserDragStart = e.GetPosition(null);
        // A drag starts only while the left button is held and a start point was recorded. It
        // begins when either axis reaches its system threshold: with a horizontal threshold of 4,
        // moving 5 px right and 1 px down starts it.
        row.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _browserDragStart == null) return;
            var p = e.GetPosition(null);
            if (Math.Abs(p.X - _browserDragStart.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _browserDragStart.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _browserDragStart = null;   // un arrastre autentico arranco, no dispara mas una vez
            var data = new DataObject(DataFormats.FileDrop, new[] { fullPath });
            // DoDragDrop runs until the drop ends, offering only Copy, with a single-path file
            // list that HandleDeckDrop reads.
            DragDrop.DoDragDrop(row, data, DragDropEffects.Copy);
        };

        // Releasing the button clears the recorded start, so later mouse moves cannot start a
        // drag, and a double-click loads the file straight into deck A through the engine instead
        // of through AppState.
        row.MouseLeftButtonUp += (_, e) =>
        {
            _browserDragStart = null;
            if (e.ClickCount == 2) RadioEngineService.Instance.LoadDeck("A", fullPath);
        };
        return row;
    }

    /// <summary>
    /// Builds a file's menu with deck loads, queue, library, genre and playlist actions. The
    /// playlist submenu is refilled each time the menu opens, so playlists created since then are
    /// listed.
    /// </summary>
    ContextMenu BuildFileContextMenu(string fullPath)
    {
        var menu = new ContextMenu();
        var loadA = new MenuItem { Header = "→ Cargar en Deck A" };
        // Deck loads from the menu go through AppState.RequestDeckLoad, unlike the double-click,
        // which calls the engine directly.
        loadA.Click += (_, _) => AppState.RequestDeckLoad("A", fullPath);
        var loadB = new MenuItem { Header = "→ Cargar en Deck B" };
        loadB.Click += (_, _) => AppState.RequestDeckLoad("B", fullPath);
        var addQueue = new MenuItem { Header = "+ Agregar a lista de reproducción" };
        addQueue.Click += (_, _) =>
        {
            RadioEngineService.Instance.AutoDJ.Append(new[]
            {
                new PlaylistItem { FilePath = fullPath, Title = Path.GetFileNameWithoutExtension(fullPath) },
            });
            RenderAutoDjQueuePreview();
        };
        var addLibrary = new MenuItem { Header = "★ Agregar a la biblioteca" };
        // Reads the file's tags, upserts the song and refreshes both genre lists; the media
        // browser is refreshed only while its source is "MUSICA". Any failure is shown as a
        // warning and nothing else is undone.
        addLibrary.Click += (_, _) =>
        {
            try
            {
                var song = MediaScannerService.ExtractAudioMetadata(fullPath);
                _libraryDb.UpsertSong(song);
                RefreshLibraryGenres();
                RefreshGenreRuleGenres();
                if (_mediaBrowserSource == "MUSICA") RefreshMediaBrowser();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo agregar el archivo a la biblioteca: " + ex.Message,
                    "Explorador",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };

        // Asignar género manualmente al archivo: se agrega (o actualiza) en la biblioteca
        // con el género indicado.
        var assignGenre = new MenuItem { Header = "🏷 Asignar género" };
        assignGenre.Click += (_, _) =>
        {
            var genre = AskInputText(
                "Asignar género",
                "Género o categoría:",
                "",
                "Asignar");
            // A cancelled prompt returns null, and so does a blank one, because allowEmpty is
            // false; either way the library is left untouched.
            if (string.IsNullOrWhiteSpace(genre)) return;

            try
            {
                var song = MediaScannerService.ExtractAudioMetadata(fullPath);
                song.Genre = genre.Trim();
                _libraryDb.UpsertSong(song);
                RefreshLibraryGenres();
                RefreshGenreRuleGenres();

                if (_mediaBrowserSource == "MUSICA") RefreshMediaBrowser();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudo asignar el género: " + ex.Message,
                    "Explorador",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };
        var addPlaylist = new MenuItem { Header = "Agregar a playlist..." };
        // Rebuilding on every open keeps the submenu in step with PlaylistService. "Create new"
        // always comes first, and a separator follows only when there is at least one playlist.
        menu.Opened += (_, _) =>
        {
            addPlaylist.Items.Clear();

            var createNew = new MenuItem { Header = "+ Crear nueva playlist y agregar" };
            createNew.Click += (_, _) =>
            {
                // The name prompt starts with a default name; a cancelled or blank answer creates
                // no playlist.
                var plName = AskPlaylistName();
                if (string.IsNullOrWhiteSpace(plName)) return;
                var pl = PlaylistService.Instance.Create(plName);
                PlaylistService.Instance.AddItem(pl.Id, new PlaylistItem
                {
                    FilePath = fullPath,
                    Title = Path.GetFileNameWithoutExtension(fullPath),
                    IsVideo = false,
                });
            };
            addPlaylist.Items.Add(createNew);

            var all = PlaylistService.Instance.GetAll().ToList();
            if (all.Count > 0)
            {
                addPlaylist.Items.Add(new Separator());
                foreach (var pl in all)
                {
                    // Each click handler captures its own playlist id, so every entry adds the
                    // file to the playlist it shows.
                    var plId = pl.Id;
                    var plItem = new MenuItem { Header = pl.Name };
                    plItem.Click += (_, _) => PlaylistService.Instance.AddItem(plId, new PlaylistItem
                    {
                        FilePath = fullPath,
                        Title = Path.GetFileNameWithoutExtension(fullPath),
                        IsVideo = false,
                    });
                    addPlaylist.Items.Add(plItem);
                }
            }
        };
        // The menu order is: the two deck loads, a separator, the queue, the library, the genre,
        // then the playlist submenu.
        menu.Items.Add(loadA);
        menu.Items.Add(loadB);
        menu.Items.Add(new Separator());
        menu.Items.Add(addQueue);
        menu.Items.Add(addLibrary);
        menu.Items.Add(assignGenre);
        menu.Items.Add(addPlaylist);
        return menu;
    }

    static string? AskPlaylistName()
    {
        return AskInputText("Nueva playlist", "Nombre:", "Mi Playlist", "Crear");
    }

    /// <summary>
    /// Pequeña ventana modal con un TextBox de una línea y un botón de confirmación. Devuelve
    /// null si se cancela, o vacío si el usuario lo borra todo y confirma <paramref name="allowEmpty"/>.
    /// </summary>
    static string? AskInputText(string title, string label, string defaultVal, string okLabel, bool allowEmpty = false)
    {
        // The prompt window is centered on its owner and cannot be resized; its colors are set
        // inline and only the button style comes from resources.
        var win = new Window
        {
            Title = title, Width = 380, Height = 148,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(13,13,26)), Foreground = Brushes.White,
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) });
        var txt = new TextBox
        {
            Text = defaultVal, Padding = new Thickness(8, 6, 8, 6),
            Background = new SolidColorBrush(Color.FromRgb(22,22,42)), Foreground = Brushes.White,
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(124,58,237)),
            CaretBrush = Brushes.White, Margin = new Thickness(0,0,0,12),
        };
        // The default text is selected so that typing replaces it.
        txt.SelectAll();
        string? result = null;
        bool confirmed = false;
        var btn = new Button
        {
            Content = okLabel, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 7, 16, 7),
        };
        btn.SetResourceReference(FrameworkElement.StyleProperty, "BtnPrimary");
        // Both the button and Enter store the trimmed text and set DialogResult, which closes the
        // modal window.
        btn.Click += (_, _) => { result = txt.Text.Trim(); confirmed = true; win.DialogResult = true; };
        txt.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { result = txt.Text.Trim(); confirmed = true; win.DialogResult = true; } };
        panel.Children.Add(txt);
        panel.Children.Add(btn);
        win.Content = panel;
        txt.Focus();
        win.Owner = Application.Current?.MainWindow;
        // Closing the window any other way leaves confirmed false, so the caller gets null.
        if (win.ShowDialog() != true || !confirmed) return null;
        // Whitespace-only input such as "   " trims to "": it is returned only when allowEmpty is
        // true and becomes null otherwise.
        if (string.IsNullOrWhiteSpace(result) && !allowEmpty) return null;
        return result;
    }

    /// <summary>
    /// Imports every song found under the shown folder into the library, optionally with one genre
    /// for all of them. The button is disabled and shows an hourglass while it works, and it is
    /// restored in finally.
    /// </summary>
    async void BtnImportFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_currentBrowserPath))
        {
            MessageBox.Show(
                "Elegí una carpeta primero.",
                "Importar carpeta",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var genre = AskInputText(
            "Importar carpeta",
            "Género para todas las canciones de esta carpeta (opcional):",
            "",
            "Importar",
            allowEmpty: true);

        // null means the prompt was cancelled; "" (allowed here) means import without setting a
        // genre.
        if (genre == null) return;

        BtnImportFolder.IsEnabled = false;

        var originalContent = BtnImportFolder.Content;

        try
        {
            BtnImportFolder.Content = "⏳";

            var scanner = new MediaScannerService();

            var songs = new List<Song>();
            // Songs reported through SongFound during the scan are collected into this list, which
            // is then processed as a whole.
            scanner.SongFound += songs.Add;

            await scanner.ScanFolderAsync(_currentBrowserPath);

            if (!string.IsNullOrWhiteSpace(genre))
            {
                foreach (var song in songs)
                {
                    song.Genre = genre.Trim();
                }
            }

            if (songs.Count > 0)
            {
                // The batch upsert runs on a pool thread; the await then resumes on the UI
                // context, so the refresh calls run on the UI thread.
                await Task.Run(() =>
                    _libraryDb.UpsertSongBatch(songs));

                RefreshLibraryGenres();
                RefreshGenreRuleGenres();

                if (_mediaBrowserSource == "MUSICA")
                    RefreshMediaBrowser();
            }

            // The summary reports the song count and appends the trimmed genre only when one was
            // given; zero songs gives the "no compatible music" message.
            MessageBox.Show(

                songs.Count > 0

                    ? $"Se agregaron {songs.Count} canción(es) a la biblioteca" +
                      (string.IsNullOrWhiteSpace(genre)
                          ? "."
                          : $", con género \"{genre.Trim()}\".")

                    : "No se encontró música compatible en esta carpeta.",

                "Importar carpeta",

                MessageBoxButton.OK,

                MessageBoxImage.Information);
        }
        finally
        {
            // Exceptions from the scan or the upsert are not caught here, but the button is still
            // re-enabled and its original content restored.
            BtnImportFolder.IsEnabled = true;

            BtnImportFolder.Content =
                originalContent;
        }
    }

    void Deck_DragEnter(object sender, DragEventArgs e)
    {
        // Any file drop shows the Copy effect, even a non-audio one, which HandleDeckDrop then
        // ignores.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    void DeckA_Drop(object sender, DragEventArgs e)
        => HandleDeckDrop("A", e);

    void DeckB_Drop(object sender, DragEventArgs e)
        => HandleDeckDrop("B", e);

    void HandleDeckDrop(string deck, DragEventArgs e)
    {
        // Only the first path with an audio extension is loaded, in drop order: for [notes.txt, x,
        // y] where only x and y are audio, x is loaded and y is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        var audio = paths.FirstOrDefault(f =>
            AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        if (audio != null) RadioEngineService.Instance.LoadDeck(deck, audio);
    }

    /// <summary>
    /// InitProgTabs runs first so the Programacion tab arrays exist before any click. The recent
    /// scheduler activity is replayed from the last index down to the first.
    /// </summary>
    void InitProgramacion()
    {
        InitProgTabs();

        AdvancedSchedulerService.Instance.DataChanged += OnSchedulerDataChanged;
        AdvancedSchedulerService.Instance.ActivityLogged += OnSchedulerActivityLogged;
        WeatherVoiceService.Instance.DataChanged += OnWeatherDataChanged;
        var recent = AdvancedSchedulerService.Instance.RecentActivity;
        // The Load and Render calls populate the controls before their change handlers are
        // attached below, so filling them does not trigger a save.
        for (var i = recent.Count - 1; i >= 0; i--) AppendSchedulerActivity(recent[i]);
        LoadRecordingUI();
        LocalRecordingService.Instance.RecordingStateChanged += OnRecordingStateChanged;
        // The timer keeps running for the life of the view, refreshing the recording time text on
        // each tick.
        _recordingTimer.Tick += (_, _) => RefreshRecordingTimerText();
        _recordingTimer.Start();

        LoadHourAnnouncerUI();
        LoadLinerUI();
        RefreshWeatherVoicesList();
        LoadWeatherUI();
        RenderRotationElements();
        RenderMusicBlocks();
        RenderAdBatches();
        RenderIndividualSpots();
        RefreshSchedulerStats();

        // Los cambios en los controles de Clima se persisten al instante.
        CboWeatherEntry.SelectionChanged += (_, _) => SaveWeatherFromUI();
        CboWeatherUnit.SelectionChanged += (_, _) => SaveWeatherFromUI();
        CboWeatherVoice.SelectionChanged += (_, _) => SaveWeatherFromUI();
        SliderWeatherRate.ValueChanged += (_, _) => SaveWeatherFromUI();
        TxtWeatherFrom.LostFocus += (_, _) => SaveWeatherFromUI();
        TxtWeatherTo.LostFocus += (_, _) => SaveWeatherFromUI();
        TxtWeatherTemplate.LostFocus += (_, _) => SaveWeatherFromUI();
        // Each of the seven weekday boxes saves on both check and uncheck.
        foreach (var chk in new[] { ChkWLun, ChkWMar, ChkWMie, ChkWJue, ChkWVie, ChkWSab, ChkWDom })
        {
            chk.Checked += (_, _) => SaveWeatherFromUI();
            chk.Unchecked += (_, _) => SaveWeatherFromUI();
        }

        // The liner every-N box saves on losing focus, while the volume slider and duck selection
        // save on every change.
        TxtLinerEveryN.LostFocus += (_, _) => SaveLinerFromUI();
        SliderLinerVolume.ValueChanged += (_, _) => SaveLinerFromUI();
        CboLinerDuck.SelectionChanged += (_, _) => SaveLinerFromUI();
    }

    /// <summary>
    /// The buttons and panels are parallel arrays, where index i of one belongs to index i of the
    /// other, and each button's Tag must hold that index as a string.
    /// </summary>
    void InitTopTabs()
    {
        _topTabButtons = new[] { TopTabEstudio, TopTabExplorador, TopTabRetransmitir, TopTabProgramacion, TopTabGrabaciones, TopTabBrowser };
        _topTabPanels = new[] { PanelEstudioMain, PanelExploradorMain, PanelRetransmitirMain, PanelProgramacionMain, PanelGrabacionesMain, PanelBrowserMediaMain };
    }

    void TopTab_Click(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive before InitTopTabs has run are ignored.
        if (_topTabButtons == null || _topTabPanels == null) return;
        // A Tag that is not a number makes int.Parse throw. A Tag of "2" checks the third button
        // and shows only PanelRetransmitirMain.
        var index = int.Parse((string)((FrameworkElement)sender).Tag);
        for (var i = 0; i < _topTabButtons.Length; i++)
        {
            _topTabButtons[i].IsChecked = i == index;
            _topTabPanels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }

        // Index 5 is the media browser panel, which is refreshed every time it is selected.
        if (index == 5) RefreshMediaBrowser();
    }

    void InitProgTabs()
    {
        // These are parallel arrays as well: the seven Programacion tab buttons, each paired by
        // index with the panel it shows.
        _progTabButtons = new[] { TabProgBloques, TabProgTandas, TabProgRotacion, TabProgSpots, TabProgHora, TabProgPisadores, TabProgClima };
        _progTabPanels = new[] { PanelTabBloques, PanelTabTandas, PanelTabRotacion, PanelTabSpots, PanelTabHora, PanelTabPisadores, PanelTabClima };
    }

    void ProgTab_Click(object sender, RoutedEventArgs e)
    {
        if (_progTabButtons == null || _progTabPanels == null) return;
        // Tabs switch the same way as the top tabs, but no panel is refreshed when it is shown.
        var index = int.Parse((string)((FrameworkElement)sender).Tag);
        for (var i = 0; i < _progTabButtons.Length; i++)
        {
            _progTabButtons[i].IsChecked = i == index;
            _progTabPanels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
