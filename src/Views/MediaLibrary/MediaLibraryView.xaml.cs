/*
 * Code-behind for a media library panel that keeps in-memory lists of songs and videos, fills them
 * from the local database at startup and then from file pickers or folder scans, and rebuilds the
 * visible rows from scratch on every change through FilterAndRender. The category list, the search
 * box and the playlist sidebar together decide which rows appear, and each row's buttons send
 * load, navigation and now-playing requests through AppState. Scanner events arrive on another
 * thread and are marshalled onto the UI thread before they touch the lists. A single NAudio output
 * and reader pair plays short previews, and database write failures are counted and reported once
 * an add or scan finishes.
 */
#pragma warning disable CA2101, CA1416
using NAudio.Wave;
using StreamBoss.Models;
using StreamBoss.Services;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf = System.Windows.Controls.Primitives;

namespace StreamBoss.Views.MediaLibrary;

public partial class MediaLibraryView : UserControl
{
    /// <summary>
    /// Raises Progress, SongFound, VideoFound and ScanComplete while a scan runs; WireScanner
    /// attaches the handlers once, from the constructor.
    /// </summary>
    private readonly MediaScannerService _scanner = new();
    private readonly DatabaseService _db = new("");
    /// <summary>
    /// In-memory library that every music view is filtered from. Entries are unique by exact
    /// FilePath, because each add path checks for an existing path before inserting.
    /// </summary>
    private readonly List<Song> _allSongs = [];
    /// <summary>
    /// In-memory video list, kept unique by exact FilePath in the same way as the songs.
    /// </summary>
    private readonly List<VideoFile> _allVideos = [];
    /// <summary>
    /// Preview output device, created per preview by PlayPreview and disposed together with
    /// _previewReader; both are null when nothing is loaded.
    /// </summary>
    private WaveOutEvent? _previewWo;
    private AudioFileReader? _previewReader;
    /// <summary>
    /// Non-null only while a scan started from this view is running. ScanFolderAsync also treats it
    /// as a toggle, so a second request cancels the running scan instead of starting another one.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    // Contador de fallos de escritura en la base durante el escaneo activo:
    // sin esto, una base llena o bloqueada hace desaparecer en silencio toda
    // la sesión de escaneo y los archivos vuelven a desaparecer al reabrir.
    private int _scanSaveFailures;
    /// <summary>
    /// When set, FilterAndRender lists this playlist's items instead of the selected category, as
    /// long as the category resolves to "All". Any category selection change clears it.
    /// </summary>
    private Guid? _activePlaylistId; // playlist activa en el sidebar

    public MediaLibraryView()
    {
        InitializeComponent();
        // Selecting the first category may already raise CategoryList_SelectionChanged and render
        // an empty list; the real data is rendered further down.
        CategoryList.SelectedIndex = 0;
        RowTemplate.Visibility = Visibility.Collapsed;
        // Handlers are attached before any scan can start, so no early scanner event is lost.
        WireScanner();

        // Carga directa desde la base de datos propia.
        var dbSongs = _db.GetAllSongs().Where(s => File.Exists(s.FilePath)).ToList();
        if (dbSongs.Count > 0) _allSongs.AddRange(dbSongs);
        var dbVideos = _db.GetAllVideos().Where(v => File.Exists(v.FilePath)).ToList();
        if (dbVideos.Count > 0) _allVideos.AddRange(dbVideos);
        if (_allSongs.Count > 0 || _allVideos.Count > 0) FilterAndRender();

        UpdateCount();
        RefreshPlaylistSidebar();
        // PlaylistService.PlaylistsChanged is a static event, so it holds a reference to this view
        // until the handler is removed again in Unloaded.
        PlaylistService.PlaylistsChanged += OnPlaylistsChanged;
        Unloaded += (_, _) =>
        {
            PlaylistService.PlaylistsChanged -= OnPlaylistsChanged;
            // Stopping before disposing ends playback first, so the device and the file are
            // released when the view leaves the visual tree.
            _previewWo?.Stop(); _previewWo?.Dispose(); _previewReader?.Dispose();
        };
    }

    #region Scanner Setup

    private void WireScanner()
    {
        // Each scanner callback uses the synchronous Dispatcher.Invoke, so the scanning thread
        // waits until the UI thread has applied the update. Progress is a percentage: 25 of 200
        // files gives 12.5, and a total of 0 gives 0 instead of dividing by zero.
        _scanner.Progress += (curr, total, name) => Dispatcher.Invoke(() =>
        {
            PbScan.Value = total > 0 ? curr * 100.0 / total : 0;
            TxtScanFile.Text = name;
        });

        _scanner.SongFound += song => Dispatcher.Invoke(() =>
        {
            // Matching is an exact, case-sensitive string comparison of FilePath, so the same file
            // reached through a differently spelled path counts as a new song.
            var existing = _allSongs.FirstOrDefault(s => s.FilePath == song.FilePath);
            if (existing == null) _allSongs.Add(song);
            else
            {
                // The existing object is updated in place rather than replaced, so rows and menus
                // that captured it keep seeing current data.
                existing.Title = song.Title; existing.Artist = song.Artist;
                existing.Album = song.Album; existing.Genre = song.Genre;
                existing.Format = song.Format; existing.Bitrate = song.Bitrate;
                existing.SampleRate = song.SampleRate; existing.Channels = song.Channels;
                existing.Duration = song.Duration; existing.FileSize = song.FileSize;
                // BPM and key are copied only when the scan supplies them, so earlier values are
                // not wiped by a scan that could not detect them.
                if (song.Bpm.HasValue) existing.Bpm = song.Bpm;
                if (!string.IsNullOrWhiteSpace(song.Key)) existing.Key = song.Key;
            }

            // A failed save still leaves the song in the view for this session; the failure is
            // only counted and is reported when ScanFolderAsync finishes.
            try { _db.UpsertSong(song); }
            catch { _scanSaveFailures++; }

            FilterAndRender();
        });

        _scanner.VideoFound += video => Dispatcher.Invoke(() =>
        {
            // A video found again is not added twice, but it is still written to the database.
            if (!_allVideos.Any(v => v.FilePath == video.FilePath)) _allVideos.Add(video);
            try { _db.UpsertVideo(video); }
            catch { _scanSaveFailures++; }
            FilterAndRender();
        });

        _scanner.ScanComplete += () => Dispatcher.Invoke(() =>
        {
            // Hides the progress strip and refreshes the totals; failure warnings are shown by
            // ScanFolderAsync, not here.
            ScanProgress.Visibility = Visibility.Collapsed;
            UpdateCount();
        });
    }

    /// <summary>Avisa si durante el escaneo activo hubo fallos silenciosos de
    /// escritura — sin esto, los archivos agregados pero no guardados
    /// parecían agregarse bien y desaparecían la próxima vez en silencio.</summary>
    private static void WarnIfSaveFailures(int failures)
    {
        if (failures == 0) return;
        MessageBox.Show(
            $"{failures} archivo(s) se agregaron a la vista pero no se pudieron guardar " +
            "en la base de datos — van a desaparecer de la Biblioteca la próxima vez que abras StreamBoss.\n\n" +
            "Revisá que la carpeta de datos de la app no esté llena o bloqueada por otro programa.",
            "No se pudo guardar en la Biblioteca", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    #endregion

    #region Agregar / Toolbar

    private void BtnAgregar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // Opens the button's context menu from a normal left click, placed under the button.
            // The button must get its ContextMenu from the markup; with none set, the property
            // access throws.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = Wpf.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void MnuAddFiles_Click(object sender, RoutedEventArgs e) => AddAudioFiles();
    private void MnuAddVideo_Click(object sender, RoutedEventArgs e) => AddVideoFiles();
    private void MnuAddFolder_Click(object sender, RoutedEventArgs e) => ScanFolder();

    private void BtnAddFolder_Click(object sender, RoutedEventArgs e) => ScanFolder();

    private void MnuAddM3U_Click(object sender, RoutedEventArgs e) => ImportM3U();

    private void ImportM3U()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar lista M3U / IPTV",
            Filter = "Listas de reproducción|*.m3u;*.m3u8;*.pls|Todos|*.*"
        };
        if (ofd.ShowDialog() != true) return;

        try
        {
            // Import hands back a summary whose counts appear in the message below. The re-render
            // shows the new entries at once when one of the Live, Series or Movie categories is
            // selected.
            var list = M3UService.Instance.Import(ofd.FileName);
            FilterAndRender();
            MessageBox.Show(
                $"Lista importada: {list.Name}\n" +
                $"  📡 Canales TV: {list.LiveCount}\n" +
                $"  🎬 Series: {list.SeriesCount}\n" +
                $"  🎥 Películas: {list.MovieCount}",
                "M3U Importada", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure while reading or parsing the list ends up here as a warning, and the
            // view stays as it was.
            MessageBox.Show($"Error al importar:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddAudioFiles()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Agregar archivos de audio",
            Filter = "Audio|*.mp3;*.flac;*.wav;*.ogg;*.m4a;*.aac;*.wma;*.opus|Todos|*.*",
            Multiselect = true
        };
        if (ofd.ShowDialog() != true) return;
        int failures = 0;
        foreach (var path in ofd.FileNames) { if (!AddSingleFile(path)) failures++; }
        UpdateCount();
        // A single summary warning is shown after the whole batch, and none when the count is
        // zero.
        WarnIfSaveFailures(failures);
    }

    private void AddVideoFiles()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Agregar archivos de video",
            Filter = "Video|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.ts;*.m4v|Todos|*.*",
            Multiselect = true
        };
        if (ofd.ShowDialog() != true) return;
        int failures = 0;
        foreach (var path in ofd.FileNames) { if (!AddSingleFile(path)) failures++; }
        UpdateCount();
        WarnIfSaveFailures(failures);
    }

    /// <summary>Returns true si el archivo SÍ se guardó en la base (o ya
    /// existía ahí); false si solo vive en la interfaz de esta sesión y
    /// desaparecerá al reabrir la app — ver <see cref="WarnIfSaveFailures"/>.</summary>
    private bool AddSingleFile(string path)
    {
        // The extension is lower-cased, so "Song.MP3" matches ".mp3".
        var ext = Path.GetExtension(path).ToLower();
        if (new[] { ".mp3", ".flac", ".wav", ".ogg", ".m4a", ".aac", ".wma", ".opus" }.Contains(ext))
        {
            // A path that is already listed counts as saved and is not read or written again.
            if (_allSongs.Any(s => s.FilePath == path)) return true;
            Song song;
            try
            {
                using var tagFile = TagLib.File.Create(path);
                song = new Song
                {
                    Title = string.IsNullOrEmpty(tagFile.Tag.Title) ? Path.GetFileNameWithoutExtension(path) : tagFile.Tag.Title,
                    Artist = tagFile.Tag.FirstPerformer ?? "Desconocido",
                    Album = tagFile.Tag.Album ?? "",
                    Genre = tagFile.Tag.FirstGenre ?? "",
                    FilePath = path, Format = ext.TrimStart('.').ToUpper(),
                    Bitrate = tagFile.Properties.AudioBitrate,
                    Duration = tagFile.Properties.Duration,
                    FileSize = new FileInfo(path).Length, DateAdded = DateTime.Now
                };
            }
            catch
            {
                // When the tag reader throws, a minimal entry is kept with only the file name,
                // format, size and the time it was added, so the file still shows up.
                song = new Song { Title = Path.GetFileNameWithoutExtension(path), FilePath = path,
                    Format = ext.TrimStart('.').ToUpper(), FileSize = new FileInfo(path).Length, DateAdded = DateTime.Now };
            }
            // The entry is added to the view before the save is tried, which is why a failed save
            // returns false while the song stays visible for this session.
            _allSongs.Add(song);
            try { _db.UpsertSong(song); }
            catch { FilterAndRender(); return false; }
        }
        else if (new[] { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".ts", ".m4v" }.Contains(ext))
        {
            // Video files follow the same steps as audio: duplicate check, tag read with a
            // fallback, add, then save.
            if (_allVideos.Any(v => v.FilePath == path)) return true;
            VideoFile vid;
            try
            {
                using var tagFile = TagLib.File.Create(path);
                vid = new VideoFile
                {
                    Title = string.IsNullOrEmpty(tagFile.Tag.Title) ? Path.GetFileNameWithoutExtension(path) : tagFile.Tag.Title,
                    FilePath = path, Format = ext.TrimStart('.').ToUpper(),
                    Duration = tagFile.Properties.Duration,
                    FileSize = new FileInfo(path).Length, DateAdded = DateTime.Now
                };
            }
            catch
            {
                vid = new VideoFile { Title = Path.GetFileNameWithoutExtension(path), FilePath = path,
                    Format = ext.TrimStart('.').ToUpper(), FileSize = new FileInfo(path).Length, DateAdded = DateTime.Now };
            }
            _allVideos.Add(vid);
            try { _db.UpsertVideo(vid); }
            catch { FilterAndRender(); return false; }
        }
        FilterAndRender();
        return true;
    }

    #endregion

    #region Escaneo

    /// <summary>
    /// The awaiting version for the toolbar button; ScanFolderAsync itself decides whether this
    /// click starts or cancels a scan.
    /// </summary>
    private async void BtnScan_Click(object sender, RoutedEventArgs e) => await ScanFolderAsync();

    /// <summary>
    /// Started without awaiting, so the menu handlers return at once. The finally block in
    /// ScanFolderAsync still runs when the scan ends.
    /// </summary>
    private void ScanFolder() => _ = ScanFolderAsync();

    private async Task ScanFolderAsync()
    {
        // A second request while this view's scan is running cancels that scan and opens no folder
        // dialog. _scanCts is cleared right away and again in the finally block.
        if (_scanCts != null) { _scanCts.Cancel(); _scanCts = null; return; }
        var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Selecciona la carpeta de medios" };
        // The folder picker comes from Windows Forms; any result other than OK leaves the view
        // unchanged.
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Un solo escaneo a la vez, compartido con el auto-scan de arranque y
        // el botón de Ajustes: si ya hay uno corriendo, este no escribe sobre
        // los mismos diccionarios desde dos tasks a la vez.
        if (!AppState.TryBeginLibraryScan())
        {
            MessageBox.Show("Ya hay un escaneo de biblioteca en curso (auto-scan de arranque o Ajustes). Espera a que termine.",
                "Escaneo en curso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ScanProgress.Visibility = Visibility.Visible;
        // The token source is created before the await, so a click during the scan finds it and
        // cancels that scan.
        _scanCts = new CancellationTokenSource();
        // The counter is reset per scan, so the warning afterwards covers only this scan's writes.
        _scanSaveFailures = 0;
        try
        {
            await _scanner.ScanFolderAsync(dlg.SelectedPath, _scanCts.Token);
            // Persistir en AppSettings para próximos arranques.
            var _s = AppSettingsService.Instance.Current;
            // The folder is stored in the settings only after the scan call returns without
            // throwing, and only once, since Contains rules out duplicates.
            if (!_s.MusicFolders.Contains(dlg.SelectedPath))
            {
                _s.MusicFolders.Add(dlg.SelectedPath); AppSettingsService.Instance.Save(_s);
            }
        }
        finally
        {
            _scanCts = null;
            // Reached only after TryBeginLibraryScan succeeded, because the early returns above
            // sit outside the try. The shared scan slot is therefore released exactly once for
            // each slot taken.
            AppState.EndLibraryScan();
            // Reported after the slot is released, so the modal warning does not hold back other
            // scans.
            WarnIfSaveFailures(_scanSaveFailures);
        }
    }

    #endregion

    #region Playlist Sidebar

    private void BtnNuevaPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var name = AskName("Nueva Playlist", "Nombre de la playlist:", "Mi Playlist");
        // AskName returns null when the dialog is closed without confirming; that case and blank
        // names create nothing. The sidebar is redrawn only through OnPlaylistsChanged.
        if (string.IsNullOrWhiteSpace(name)) return;
        PlaylistService.Instance.Create(name);
    }

    private void OnPlaylistsChanged()
    {
        // The event may be raised off the UI thread, so the call is re-posted to the dispatcher
        // before any control is touched.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(OnPlaylistsChanged); return; }
        RefreshPlaylistSidebar();
        // Rows are rebuilt only while a playlist is open, since that is the view that lists
        // playlist items.
        if (_activePlaylistId != null) FilterAndRender();
    }

    private void RefreshPlaylistSidebar()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(RefreshPlaylistSidebar); return; }
        // The whole sidebar is rebuilt from PlaylistService each time, so renamed, deleted or
        // added playlists need no separate update.
        PlaylistSidebar.Children.Clear();

        foreach (var pl in PlaylistService.Instance.GetAll())
        {
            var id = pl.Id;
            var btn = new Button
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 1, 0, 1),
                FontSize = 12,
                Background = _activePlaylistId == id ? new SolidColorBrush(Color.FromArgb(40, 0x7c, 0x3a, 0xed)) : Brushes.Transparent,
                Foreground = (Application.Current.TryFindResource("BrText") as Brush) ?? Brushes.White,
                BorderThickness = new Thickness(0),
                ToolTip = pl.CountLabel,
            };

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = "▶ ", FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed))
            });
            panel.Children.Add(new TextBlock
            {
                Text = pl.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 120
            });
            btn.Content = panel;

            btn.Click += (_, _) =>
            {
                // Order matters: clearing the category raises CategoryList_SelectionChanged, which
                // sets _activePlaylistId to null. Assigning the id only afterwards keeps the
                // playlist open, and the second render shows it.
                CategoryList.SelectedIndex = -1;
                _activePlaylistId = id;
                FilterAndRender();
                RefreshPlaylistSidebar();
            };

            var ctx = new ContextMenu();
            var mnRen = new MenuItem { Header = "Renombrar" };
            mnRen.Click += (_, _) =>
            {
                // The current name is offered as the default. pl.Name is the name from when the
                // sidebar was built, which the rebuild after each change keeps current.
                var n = AskName("Renombrar", "Nuevo nombre:", pl.Name);
                if (!string.IsNullOrWhiteSpace(n)) PlaylistService.Instance.Rename(id, n);
            };
            var mnDel = new MenuItem { Header = "Eliminar playlist" };
            mnDel.Click += (_, _) =>
            {
                if (MessageBox.Show($"¿Eliminar la playlist \"{pl.Name}\"?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    PlaylistService.Instance.Delete(id);
                    // Deleting the playlist that is open drops back to the normal category view;
                    // deleting any other one leaves the list alone.
                    if (_activePlaylistId == id) { _activePlaylistId = null; FilterAndRender(); }
                }
            };
            ctx.Items.Add(mnRen);
            ctx.Items.Add(mnDel);
            btn.ContextMenu = ctx;

            PlaylistSidebar.Children.Add(btn);
        }
    }

    #endregion

    #region Filtro & Render

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => FilterAndRender();

    private void FilterAndRender()
    {
        // The search text is trimmed and lower-cased, and every branch below matches it by
        // case-insensitive substring. An empty query matches everything.
        var query = TxtSearch.Text.Trim().ToLower();
        // With no category selected, which is how a playlist is opened, the tag falls back to
        // "All".
        var tag = (CategoryList.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "All";
        // The list is cleared once here; each branch adds its own rows and then returns.
        SongList.Children.Clear();

        // ── Playlist activa ───────────────────────────────────────────────
        if (_activePlaylistId != null && tag == "All")
        {
            var pl = PlaylistService.Instance.GetById(_activePlaylistId.Value);
            // If the open playlist no longer exists, control falls through and the music list for
            // "All" is shown instead.
            if (pl != null)
            {
                // Row numbers count the rows shown, so with a search active they are positions in
                // the filtered list and not in the playlist.
                int idx = 1;
                foreach (var item in pl.Items.Where(it =>
                    string.IsNullOrEmpty(query) ||
                    it.Title.ToLower().Contains(query) ||
                    it.Artist.ToLower().Contains(query)))
                    SongList.Children.Add(BuildPlaylistItemRow(idx++, item, pl.Id));
                UpdateCount();
                return;
            }
        }

        // ── M3U Live / Series / Movie ─────────────────────────────────────
        if (tag is "Live" or "Series" or "Movie")
        {
            var entries = tag switch
            {
                "Live" => M3UService.Instance.AllLive,
                "Series" => M3UService.Instance.AllSeries,
                _ => M3UService.Instance.AllMovies
            };
            // Live, series and movie entries match on title or group name.
            var list = entries.Where(e =>
                string.IsNullOrEmpty(query) ||
                e.Title.ToLower().Contains(query) ||
                e.Group.ToLower().Contains(query)).ToList();

            int idx = 1;
            foreach (var entry in list)
                SongList.Children.Add(BuildM3URow(idx++, entry));
            UpdateCount();
            return;
        }

        // ── Videos ────────────────────────────────────────────────────────
        if (tag == "Video")
        {
            // Videos match on title only.
            var vids = _allVideos.Where(v =>
                string.IsNullOrEmpty(query) || v.Title.ToLower().Contains(query)).ToList();
            int idx = 1;
            foreach (var video in vids)
                SongList.Children.Add(BuildVideoRow(idx++, video));
            UpdateCount();
            return;
        }

        // ── Playlists tab ─────────────────────────────────────────────────
        if (tag == "Playlist")
        {
            // The playlist tab shows one card per playlist and ignores the search text.
            foreach (var pl in PlaylistService.Instance.GetAll())
                SongList.Children.Add(BuildPlaylistCard(pl));
            UpdateCount();
            return;
        }

        // ── Música (main) ─────────────────────────────────────────────────
        var songs = _allSongs.Where(s =>
        {
            bool matchText = string.IsNullOrEmpty(query) ||
                s.Title.ToLower().Contains(query) ||
                s.Artist.ToLower().Contains(query) ||
                (s.Album ?? "").ToLower().Contains(query);
            bool matchTag = tag switch
            {
                "MP3" => s.Format == "MP3",
                "FLAC" => s.Format is "FLAC" or "OGG" or "OPUS",
                "Favorites" => s.IsFavorite,
                _ => true
            };
            return matchText && matchTag;
        }).ToList();

        int num = 1;
        foreach (var song in songs)
            SongList.Children.Add(BuildRow(num++, song));

        // The counter shows library totals, not how many rows the current filter left visible.
        UpdateCount();
    }

    private Border BuildRow(int num, Song song)
    {
        var border = MakeRowBorder();
        // Twelve columns, one for each cell below. Widths under 2 are star sizes, so column 1 (the
        // title) takes the remaining space, and the others are fixed pixel widths.
        var grid = MakeGrid(40, 1, 130, 80, 45, 45, 55, 40, 26, 28, 52, 52);

        AddCell(grid, 0, Muted(num.ToString()));

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(Bold(song.Title));
        titleStack.Children.Add(Small(song.Artist));
        AddCell(grid, 1, titleStack);

        AddCell(grid, 2, Muted(song.Album ?? ""));
        AddCell(grid, 3, Muted(song.Genre ?? ""));
        // BPM is rounded to a whole number, so 127.6 shows as 128; a missing value shows as a
        // dash.
        AddCell(grid, 4, Muted(song.Bpm.HasValue ? $"{(int)Math.Round(song.Bpm.Value)}" : "—"));
        AddCell(grid, 5, Muted(string.IsNullOrWhiteSpace(song.Key) ? "—" : song.Key));
        // With no known bitrate, for example after a failed tag read, the format name is shown
        // instead.
        AddCell(grid, 6, Muted(song.Bitrate > 0 ? $"{song.Bitrate} kbps" : song.Format));
        AddCell(grid, 7, RightMuted(FormatDur(song.Duration)));

        // Favorito
        var stBtn = new Button
        {
            Content = song.IsFavorite ? "★" : "☆",
            FontSize = 13, Width = 26, Height = 26,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            ToolTip = song.IsFavorite ? "Quitar de favoritos" : "Agregar a favoritos",
            Foreground = song.IsFavorite
                ? new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b))
                : GetBrush("BrTextMuted")
        };
        stBtn.Click += (_, _) =>
        {
            // The database toggle runs first and the in-memory flag is then flipped, so both
            // change together. The re-render rebuilds this row with the new star and colour, and
            // drops it when the Favorites category is selected.
            _db.ToggleFavorite(song.FilePath);
            song.IsFavorite = !song.IsFavorite;
            FilterAndRender();
        };
        AddCell(grid, 8, stBtn);

        AddCell(grid, 9, MakeIconBtn("▶", "Previsualizar", () => PlayPreview(song.FilePath, song.Title, song.Artist)));
        AddCell(grid, 10, MakeDeckBtn("→ A", 0x7c3aed, () => AppState.RequestDeckLoad("A", song.FilePath)));
        AddCell(grid, 11, MakeDeckBtn("→ B", 0xf97316, () => AppState.RequestDeckLoad("B", song.FilePath)));

        border.Child = grid;

        border.ContextMenu = MakeSongContextMenu(song);

        border.MouseLeftButtonDown += (_, e) =>
        {
            // Only a double click reacts: the song goes to deck A and the app switches to the
            // RadioDJ view.
            if (e.ClickCount != 2) return;
            AppState.RequestDeckLoad("A", song.FilePath);
            AppState.RequestNavigation("RadioDJ");
        };

        return border;
    }

    private Border BuildVideoRow(int num, VideoFile video)
    {
        var border = MakeRowBorder();
        // Eight columns; column 4 gets an empty cell so the layout lines up with the song rows.
        var grid = MakeGrid(40, 1, 130, 80, 55, 40, 28, 110);

        AddCell(grid, 0, Muted(num.ToString()));
        var ts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        ts.Children.Add(Bold(video.Title));
        ts.Children.Add(Small(video.Format + " · " + video.FileSizeDisplay));
        AddCell(grid, 1, ts);
        // The folder holding the file takes the place of the album column.
        AddCell(grid, 2, Muted(Path.GetDirectoryName(video.FilePath) ?? ""));
        AddCell(grid, 3, Muted(video.Format));
        AddCell(grid, 4, Muted(""));
        AddCell(grid, 5, RightMuted(FormatDur(video.Duration)));
        // This button only updates the now-playing information with the title and "TV"; it sends
        // no file anywhere.
        AddCell(grid, 6, MakeIconBtn("▶", "Reproducir", () => AppState.UpdateNowPlaying(video.Title, "TV")));

        // Send to Video Player
        var sendBtn = new Button
        {
            Content = "→ TV", FontSize = 10, Padding = new Thickness(6, 3, 6, 3),
            ToolTip = "Enviar a Video Player",
            Background = new SolidColorBrush(Color.FromArgb(60, 0, 150, 200)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        sendBtn.Click += (_, _) =>
        {
            var path = video.FilePath;
            // Navegar a VideoPlayer y cargar el archivo en el Dispatcher
            AppState.RequestNavigation("VideoPlayer");
            // The load request is queued at Loaded priority instead of being called directly. It
            // therefore runs after the navigation request returns and after pending dispatcher
            // work of higher priority.
            Dispatcher.InvokeAsync(() =>
                AppState.RequestDeckLoad("TV", path),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
        AddCell(grid, 7, sendBtn);

        border.Child = grid;
        border.ContextMenu = MakeVideoContextMenu(video);
        border.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2) return;
            var path = video.FilePath;
            AppState.RequestNavigation("VideoPlayer");
            // The double click does the same as the "→ TV" button: navigate, then queue the load.
            Dispatcher.InvokeAsync(() => AppState.RequestDeckLoad("TV", path),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
        return border;
    }

    private Border BuildM3URow(int num, M3UEntry entry)
    {
        var border = MakeRowBorder();
        var grid = MakeGrid(40, 1, 120, 80, 28, 80);

        AddCell(grid, 0, Muted(num.ToString()));

        var ts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        ts.Children.Add(Bold(entry.Title));
        ts.Children.Add(Small(entry.Group));
        AddCell(grid, 1, ts);

        AddCell(grid, 2, Muted(entry.Group));
        // Known entry types get an icon label; any other type string is shown unchanged.
        AddCell(grid, 3, Muted(entry.Type switch
        {
            "Live"   => "📡 En vivo",
            "Series" => "🎬 Serie",
            "Movie"  => "🎥 Película",
            _        => entry.Type
        }));

        // Botón reproducir
        var playBtn = MakeIconBtn("▶", "Reproducir en Video Player", () =>
        {
            AppState.RequestNavigation("VideoPlayer");
            // For M3U entries the stream URL is passed where a file path goes for local media.
            Dispatcher.InvokeAsync(() => AppState.RequestDeckLoad("TV", entry.Url),
                System.Windows.Threading.DispatcherPriority.Loaded);
        });
        AddCell(grid, 4, playBtn);

        // Botón favorito
        var favBtn = new Button
        {
            Content = entry.IsFavorite ? "★" : "☆",
            FontSize = 14, Width = 28, Height = 28,
            ToolTip = entry.IsFavorite ? "Quitar de favoritos" : "Agregar a favoritos",
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = entry.IsFavorite
                ? new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b))
                : GetBrush("BrTextMuted")
        };
        // Favourites for M3U entries are keyed by URL, and the re-render shows the new star.
        favBtn.Click += (_, _) => { M3UService.Instance.ToggleFavorite(entry.Url); FilterAndRender(); };
        AddCell(grid, 5, favBtn);

        border.Child = grid;
        border.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2) return;
            AppState.RequestNavigation("VideoPlayer");
            Dispatcher.InvokeAsync(() => AppState.RequestDeckLoad("TV", entry.Url),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
        return border;
    }

    private Border BuildPlaylistItemRow(int num, PlaylistItem item, Guid playlistId)
    {
        var border = MakeRowBorder();
        // Ten columns, but columns 2 and 4 get no cell, which keeps the type and duration columns
        // where the song rows have them.
        var grid = MakeGrid(40, 1, 80, 55, 40, 28, 52, 52, 60, 30);

        AddCell(grid, 0, Muted(num.ToString()));

        var ts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        ts.Children.Add(Bold(item.Title));
        ts.Children.Add(Small(item.IsVideo ? "Video" : item.Artist));
        AddCell(grid, 1, ts);

        AddCell(grid, 3, Muted(item.IsVideo ? "Video" : "Audio"));
        AddCell(grid, 5, RightMuted(FormatDur(item.Duration)));

        // Video items get a single play button that navigates to the video player; audio items get
        // preview and deck buttons instead.
        if (item.IsVideo)
            AddCell(grid, 6, MakeIconBtn("▶", "Reproducir", () =>
            {
                AppState.RequestNavigation("VideoPlayer");
                Dispatcher.InvokeAsync(() => AppState.RequestDeckLoad("TV", item.FilePath),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }));
        else
        {
            AddCell(grid, 6, MakeIconBtn("▶", "Previsualizar", () => PlayPreview(item.FilePath, item.Title, item.Artist)));
            AddCell(grid, 7, MakeDeckBtn("→ A", 0x7c3aed, () => AppState.RequestDeckLoad("A", item.FilePath)));
            AddCell(grid, 8, MakeDeckBtn("→ B", 0xf97316, () => AppState.RequestDeckLoad("B", item.FilePath)));
        }

        // Remove from playlist
        var removeBtn = new Button
        {
            Content = "✕", FontSize = 10, Width = 24, Height = 24,
            ToolTip = "Quitar de playlist",
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromArgb(120, 160, 160, 200)),
            BorderThickness = new Thickness(0)
        };
        removeBtn.Click += (_, _) =>
        {
            // The item's position is looked up in the playlist as the service holds it now. A
            // playlist that no longer exists gives -1, which is passed to RemoveItem.
            PlaylistService.Instance.RemoveItem(playlistId, PlaylistService.Instance.GetById(playlistId)?.Items.IndexOf(item) ?? -1);
            FilterAndRender();
        };
        AddCell(grid, 9, removeBtn);

        border.Child = grid;
        return border;
    }

    private Border BuildPlaylistCard(Playlist pl)
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(22, 22, 42)),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0x7c, 0x3a, 0xed)),
            BorderThickness = new Thickness(1)
        };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = pl.Name, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, FontSize = 13
        });
        left.Children.Add(new TextBlock
        {
            Text = pl.CountLabel, FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromArgb(150, 160, 160, 200))
        });
        Grid.SetColumn(left, 0);
        g.Children.Add(left);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var openBtn = new Button { Content = "Abrir", FontSize = 11, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        // SetResourceReference looks the style up by key at run time and keeps following it if the
        // resource changes.
        openBtn.SetResourceReference(StyleProperty, "BtnPrimary");
        // Same order as the sidebar click: clear the category first, which resets the open
        // playlist, then set it.
        openBtn.Click += (_, _) =>
        {
            CategoryList.SelectedIndex = -1;
            _activePlaylistId = pl.Id;
            FilterAndRender();
            RefreshPlaylistSidebar();
        };
        var autoDjBtn = new Button { Content = "⇒ AutoDJ", FontSize = 11, Padding = new Thickness(10, 4, 10, 4) };
        autoDjBtn.SetResourceReference(StyleProperty, "BtnGhost");
        autoDjBtn.Click += (_, _) => LoadPlaylistToAutoDJ(pl);
        actions.Children.Add(openBtn);
        actions.Children.Add(autoDjBtn);
        Grid.SetColumn(actions, 1);
        g.Children.Add(actions);

        border.Child = g;
        // A click anywhere on the card opens the playlist the same way as the "Abrir" button.
        border.MouseLeftButtonDown += (_, _) =>
        {
            CategoryList.SelectedIndex = -1;
            _activePlaylistId = pl.Id;
            FilterAndRender();
            RefreshPlaylistSidebar();
        };
        return border;
    }

    #endregion

    #region Context Menus

    private ContextMenu MakeSongContextMenu(Song song)
    {
        var ctx = new ContextMenu();

        var mnPreview = new MenuItem { Header = "▶ Previsualizar" };
        // Only the path is passed, so the preview panel shows the file name and the placeholder
        // artist text instead of the tags.
        mnPreview.Click += (_, _) => PlayPreview(song.FilePath);

        var mnDeck = new MenuItem { Header = "→ Cargar en Deck A" };
        mnDeck.Click += (_, _) => AppState.RequestDeckLoad("A", song.FilePath);

        var mnDeckB = new MenuItem { Header = "→ Cargar en Deck B" };
        mnDeckB.Click += (_, _) => AppState.RequestDeckLoad("B", song.FilePath);

        var mnAddPl = new MenuItem { Header = "Agregar a playlist..." };

        // The submenu is rebuilt each time the menu opens, so it lists the playlists that exist
        // now and not those that existed when the row was built.
        ctx.Opened += (_, _) =>
        {
            mnAddPl.Items.Clear();

            // New playlist option
            var mnNew = new MenuItem { Header = "+ Crear nueva playlist y agregar" };
            mnNew.Click += (_, _) =>
            {
                var n = AskName("Nueva Playlist", "Nombre:", "Mi Playlist");
                if (string.IsNullOrWhiteSpace(n)) return;
                // Create returns the new playlist, whose Id is used right away to add this song.
                var pl = PlaylistService.Instance.Create(n);
                PlaylistService.Instance.AddItem(pl.Id, new PlaylistItem
                {
                    FilePath = song.FilePath, Title = song.Title, Artist = song.Artist,
                    Duration = song.Duration, IsVideo = false
                });
            };
            mnAddPl.Items.Add(mnNew);

            var playlists = PlaylistService.Instance.GetAll().ToList();
            // The separator is added only when there are playlists to list under the create
            // option.
            if (playlists.Count > 0)
            {
                mnAddPl.Items.Add(new Separator());
                foreach (var pl in playlists)
                {
                    var plId = pl.Id;
                    var item = new MenuItem { Header = pl.Name };
                    item.Click += (_, _) => PlaylistService.Instance.AddItem(plId, new PlaylistItem
                    {
                        FilePath = song.FilePath, Title = song.Title, Artist = song.Artist,
                        Duration = song.Duration, IsVideo = false
                    });
                    mnAddPl.Items.Add(item);
                }
            }
        };

        ctx.Items.Add(mnPreview);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(mnDeck);
        ctx.Items.Add(mnDeckB);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(mnAddPl);
        return ctx;
    }

    private ContextMenu MakeVideoContextMenu(VideoFile video)
    {
        var ctx = new ContextMenu();

        var mnSendTV = new MenuItem { Header = "📺 Enviar a TV Video" };
        mnSendTV.Click += (_, _) =>
        {
            // This menu entry navigates to "TvVideo", while the row buttons navigate to
            // "VideoPlayer".
            AppState.RequestNavigation("TvVideo");
            Dispatcher.InvokeAsync(() => AppState.RequestDeckLoad("TV", video.FilePath),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };

        var mnAddPl = new MenuItem { Header = "Agregar a playlist..." };
        // Like the song menu, the list is rebuilt on each opening, but videos get no option to
        // create a playlist.
        ctx.Opened += (_, _) =>
        {
            mnAddPl.Items.Clear();
            foreach (var pl in PlaylistService.Instance.GetAll())
            {
                var plId = pl.Id;
                var item = new MenuItem { Header = pl.Name };
                item.Click += (_, _) => PlaylistService.Instance.AddItem(plId, new PlaylistItem
                {
                    FilePath = video.FilePath, Title = video.Title, Duration = video.Duration, IsVideo = true
                });
                mnAddPl.Items.Add(item);
            }
        };

        ctx.Items.Add(mnSendTV);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(mnAddPl);
        return ctx;
    }

    private void LoadPlaylistToAutoDJ(Playlist pl)
    {
        // Only audio items whose files still exist are used. For example, a playlist of five
        // tracks and two videos, with one track file gone, gives four pistas.
        var audioItems = pl.Items.Where(i => !i.IsVideo && File.Exists(i.FilePath)).ToList();
        if (audioItems.Count == 0)
        {
            MessageBox.Show("Esta playlist no tiene pistas de audio.", "AutoDJ",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The first track goes to deck A, and AutoDJ then gets the whole filtered list and deck
        // "A", with the last argument passed as shown.
        AppState.RequestDeckLoad("A", audioItems[0].FilePath);
        RadioEngineService.Instance.AutoDJ.Enable(audioItems, "A", 8);
        MessageBox.Show(
            $"AutoDJ iniciado con \"{pl.Name}\" · {audioItems.Count} pistas.\nNavega a RadioDJ para ver los controles.",
            "AutoDJ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    #endregion

    #region Preview

    private void PlayPreview(string path, string title = "", string artist = "")
    {
        try
        {
            // The previous output and reader are stopped and released before the new file opens,
            // so only one preview plays at a time. If opening fails below, nothing keeps playing.
            _previewWo?.Stop(); _previewWo?.Dispose(); _previewWo = null;
            _previewReader?.Dispose(); _previewReader = null;
            _previewReader = new AudioFileReader(path)
            {
                Volume = (float)(SliderPreviewVol.Value / 100.0)
            };
            // DesiredLatency is in milliseconds.
            _previewWo = new WaveOutEvent { DesiredLatency = 100 };
            _previewWo.Init(_previewReader);
            // PlaybackStopped may arrive off the UI thread, so resetting the labels goes through
            // the dispatcher.
            _previewWo.PlaybackStopped += (_, _) => Dispatcher.Invoke(OnPreviewEnded);
            _previewWo.Play();

            TxtPreviewTitle.Text = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title;
            TxtPreviewArtist.Text = string.IsNullOrWhiteSpace(artist) ? "Vista previa" : artist;
            BtnPreviewPlay.Content = "⏸";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OnPreviewEnded()
    {
        BtnPreviewPlay.Content = "▶";
        TxtPreviewTitle.Text = "Sin reproducción activa";
        TxtPreviewArtist.Text = "Selecciona una canción para reproducir";
    }

    private void BtnPreviewPlay_Click(object sender, RoutedEventArgs e)
    {
        // With no preview loaded the button does nothing; otherwise it toggles between pause and
        // play.
        if (_previewWo == null) return;
        if (_previewWo.PlaybackState == PlaybackState.Playing) { _previewWo.Pause(); BtnPreviewPlay.Content = "▶"; }
        else { _previewWo.Play(); BtnPreviewPlay.Content = "⏸"; }
    }

    private void BtnPreviewStop_Click(object sender, RoutedEventArgs e)
    {
        // Releases both objects and resets the panel labels straight away.
        _previewWo?.Stop(); _previewWo?.Dispose(); _previewWo = null;
        _previewReader?.Dispose(); _previewReader = null;
        OnPreviewEnded();
    }

    private void BtnPreviewRestart_Click(object sender, RoutedEventArgs e)
    {
        if (_previewReader == null || _previewWo == null) return;
        // Setting Position to 0 rewinds the reader, and Play resumes output even when it was
        // paused or had reached the end.
        _previewReader.Position = 0;
        _previewWo.Play();
        BtnPreviewPlay.Content = "⏸";
    }

    private void SliderPreviewVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes apply to the current preview right away; with no preview loaded, PlayPreview
        // reads the slider when the next one starts.
        if (_previewReader != null) _previewReader.Volume = (float)(e.NewValue / 100.0);
    }

    #endregion

    #region Helpers UI

    private void UpdateCount()
    {
        int songs = _allSongs.Count, videos = _allVideos.Count;
        // Simple Spanish plurals: 1 gives "1 cancion", and 2 gives "2 canciones".
        TxtSongCount.Text = $"{songs} cancion{(songs == 1 ? "" : "es")} · {videos} video{(videos == 1 ? "" : "s")}";
    }

    private static Border MakeRowBorder() => new()
    {
        Padding = new Thickness(12, 8, 12, 8),
        Cursor = System.Windows.Input.Cursors.Hand,
        Background = Brushes.Transparent
    };

    private static Grid MakeGrid(params double[] widths)
    {
        var g = new Grid();
        foreach (var w in widths)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 2 ? new GridLength(w, GridUnitType.Star) : new GridLength(w)
            });
        return g;
    }

    private static void AddCell(Grid g, int col, UIElement el)
    {
        Grid.SetColumn(el, col);
        g.Children.Add(el);
    }

    private static TextBlock Muted(string text) => new()
    {
        Text = text, Foreground = GetBrush("BrTextMuted"),
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
    };

    private static TextBlock Small(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = GetBrush("BrTextMuted"),
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    private static TextBlock Bold(string text) => new()
    {
        Text = text, FontWeight = FontWeights.SemiBold,
        Foreground = GetBrush("BrText"), TextTrimming = TextTrimming.CharacterEllipsis
    };

    private static TextBlock RightMuted(string text)
    {
        var tb = Muted(text);
        tb.TextAlignment = TextAlignment.Right;
        return tb;
    }

    private static Button MakeIconBtn(string icon, string tooltip, Action onClick)
    {
        var btn = new Button { Content = icon, FontSize = 11, Width = 26, Height = 26, ToolTip = tooltip };
        btn.SetResourceReference(StyleProperty, "BtnIcon");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private static Button MakeDeckBtn(string label, uint rgb, Action onClick)
    {
        var btn = new Button
        {
            Content = label, FontSize = 10, Padding = new Thickness(4, 3, 4, 3),
            Background = new SolidColorBrush(Color.FromArgb(60,
                (byte)(rgb >> 16), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF))),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// A missing theme resource falls back to gray instead of null.
    /// </summary>
    private static Brush GetBrush(string key) =>
        Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Durations of an hour or more show hours without padding: 3725 s gives "1:02:05", while 185 s
    /// gives "03:05".
    /// </summary>
    private static string FormatDur(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
        : $"{t.Minutes:D2}:{t.Seconds:D2}";

    #endregion

    #region Dialog helper

    private static string? AskName(string title, string label, string defaultVal)
    {
        // A modal window built in code; it is not given an Owner.
        var win = new Window
        {
            Title = title, Width = 380, Height = 148,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(13, 13, 26)),
            Foreground = Brushes.White
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) });
        var txt = new TextBox
        {
            Text = defaultVal, Padding = new Thickness(8, 6, 8, 6),
            Background = new SolidColorBrush(Color.FromRgb(22, 22, 42)),
            Foreground = Brushes.White, BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x7c, 0x3a, 0xed)),
            CaretBrush = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The default text is selected, so typing once the box has focus replaces it.
        txt.SelectAll();
        string? result = null;
        var btnOk = new Button { Content = "Crear", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new Thickness(16, 7, 16, 7) };
        btnOk.SetResourceReference(StyleProperty, "BtnPrimary");
        // The result is set only on confirmation, trimmed. Closing the window any other way
        // returns null, which callers treat as cancel.
        btnOk.Click += (_, _) => { result = txt.Text.Trim(); win.DialogResult = true; };
        // Enter raises the button's Click event, so it behaves the same as pressing "Crear".
        txt.KeyDown += (_, ke) => { if (ke.Key == Key.Enter) btnOk.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        panel.Children.Add(txt);
        panel.Children.Add(btnOk);
        win.Content = panel;
        // Focus is set once the window has loaded, because the box cannot take focus before the
        // window is shown.
        win.Loaded += (_, _) => txt.Focus();
        win.ShowDialog();
        return result;
    }

    #endregion

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any category change, including the reset to -1 that opens a playlist, leaves playlist
        // mode before rendering.
        _activePlaylistId = null;
        FilterAndRender();
        RefreshPlaylistSidebar();
    }
}
