/*
 * Hosts a media player with its own playlist, side-nav catalog tabs built from imported M3U lists,
 * and a fullscreen mode. Every way of starting playback (dialogs, playlist rows, catalog cards,
 * deck requests, stream URLs) goes through LoadMedia, which sets the MediaElement source, keeps
 * the playlist and _currentIdx in step, and tells RtmpStreamService which video feeds the live
 * social outputs. The MediaElement events then update the title, advance through the list or skip
 * failed items, and RenderPlaylist rebuilds the list rows from _playlist after each change. A 300
 * ms timer mirrors the playback position into the seek slider and time label.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;
using Serilog;

namespace StreamBoss.Views.VideoPlayer;

public partial class VideoPlayerView : UserControl
{
    /// <summary>
    /// Only files with these extensions are passed to RtmpStreamService as the live social video
    /// source; LoadMedia sends no update for local files with other extensions.
    /// </summary>
    private static readonly string[] VideoExtensions = [".mp4",".mkv",".avi",".mov",".webm",".ts",".m4v",".wmv",".flv",".mpg",".mpeg"];
    /// <summary>
    /// Used only by IsAudio to choose a playlist row's icon; any path without one of these
    /// extensions is drawn as video.
    /// </summary>
    private static readonly string[] AudioExts = [".mp3",".wav",".flac",".ogg",".m4a",".aac",".wma",".opus"];

    /// <summary>
    /// Items are unique by exact Path string: LoadMedia and OpenAndAddFiles skip a path that is
    /// already present, but ParseAndLoadM3U and the catalog Load button add entries without that
    /// check.
    /// </summary>
    private readonly List<PlaylistItem> _playlist = new();
    /// <summary>
    /// -1 means nothing is selected. Callers sometimes set it to _playlist.Count just before
    /// LoadMedia so that LoadMedia either appends at that slot or looks up the existing index.
    /// </summary>
    private int  _currentIdx = -1;
    private bool _isPlaying;
    /// <summary>
    /// Set on mouse down over the seek slider so PosTick stops writing the slider value while the
    /// user drags it.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Runs only while playback is active; every start or stop of playback starts or stops it.
    /// </summary>
    private readonly DispatcherTimer _posTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Non-null while the fullscreen window is open; OpenFullscreen uses it to bring an existing
    /// window forward instead of opening a second one.
    /// </summary>
    private Window? _fullscreenWin;

    public VideoPlayerView()
    {
        // The named XAML elements must exist before the handlers below touch MediaPlayer and
        // SliderVolume.
        InitializeComponent();
        _posTimer.Tick += PosTick;
        // 0.8 matches the slider's 80, because SliderVolume_ValueChanged maps the 0–100 slider
        // range to the 0–1 volume range.
        MediaPlayer.Volume = 0.8;
        SliderVolume.Value = 80;
        AppState.DeckLoadRequested += OnDeckLoadRequested;
        M3UService.ListsChanged    += OnM3UListsChanged;
        // Stops playback and detaches the handlers added above, so the service events no longer
        // call into this view after it is unloaded.
        Unloaded += (_, _) =>
        {
            _posTimer.Stop();
            MediaPlayer.Stop();
            MediaPlayer.Source = null;
            AppState.DeckLoadRequested -= OnDeckLoadRequested;
            M3UService.ListsChanged    -= OnM3UListsChanged;
        };
    }

    /// <summary>
    /// Answers only requests for the "TV" deck. Setting _currentIdx to Count first makes LoadMedia
    /// either append the item at that index or, if the path is already listed, find its index.
    /// </summary>
    private void OnDeckLoadRequested(string deck, string pathOrUrl)
    {
        if (deck != "TV") return;
        Dispatcher.Invoke(() => { _currentIdx = _playlist.Count; LoadMedia(pathOrUrl, Path.GetFileNameWithoutExtension(pathOrUrl)); });
    }

    /// <summary>
    /// Marshals onto this control's dispatcher, so the panel is rebuilt on the UI thread whichever
    /// thread raised the event.
    /// </summary>
    private void OnM3UListsChanged() => Dispatcher.Invoke(RefreshCatalogPanel);

    private void RefreshCatalogPanel()
    {
        // Guards against calls that arrive before the XAML-named panel exists.
        if (PlaylistPanel == null) return;
        var tag = (SideNav.SelectedItem as ListBoxItem)?.Tag?.ToString();
        // Rebuilds only when a catalog tab is showing, so the local playlist view is not replaced
        // by catalog content.
        if (tag is "M3U" or "Live" or "Series" or "Movie" or "Favorites")
            ShowCatalogPanel(tag);
    }

    // ── Carga ─────────────────────────────────────────────────────
    private void LoadMedia(string pathOrUrl, string? title = null)
    {
        // Any failure, including a relative local path that the absolute Uri constructor rejects,
        // is shown in a warning box and leaves the playlist unchanged.
        try
        {
            // Only these four scheme prefixes, compared case-insensitively, count as network
            // streams. Everything else is treated as a local absolute file path.
            bool isNetworkUrl = pathOrUrl.StartsWith("rtmp://",  StringComparison.OrdinalIgnoreCase)
                             || pathOrUrl.StartsWith("http://",  StringComparison.OrdinalIgnoreCase)
                             || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                             || pathOrUrl.StartsWith("rtsp://",  StringComparison.OrdinalIgnoreCase);

            // Both branches build an absolute Uri. Assigning Source and then calling Play starts
            // the media in manual mode, and MediaOpened or MediaFailed reports the result later.
            MediaPlayer.Source = isNetworkUrl ? new Uri(pathOrUrl) : new(pathOrUrl, UriKind.Absolute);
            MediaPlayer.Play();
            _isPlaying = true;
            UpdatePlayBtn();
            _posTimer.Start();

            // A new path is appended and becomes the current item. For a known path the index is
            // fixed only when it does not already point at that item. For example, with
            // _currentIdx set to Count by a caller, FindIndex returns the existing position.
            if (!_playlist.Any(p => p.Path == pathOrUrl))
            {
                var t = title ?? Path.GetFileNameWithoutExtension(pathOrUrl);
                _playlist.Add(new PlaylistItem(t, pathOrUrl));
                _currentIdx = _playlist.Count - 1;
                RenderPlaylist();
            }
            else if (_currentIdx < 0 || _currentIdx >= _playlist.Count || _playlist[_currentIdx].Path != pathOrUrl)
                _currentIdx = _playlist.FindIndex(p => p.Path == pathOrUrl); // ya estaba en la lista: ese es el actual

            // 1) Notificar FFmpeg de redes sociales al vuelo (sustituye la entrada de la cola)
            // 2) Si el contenido no es un archivo de video on-demand
            //    (URL rtmp/http/etc., que es un stream), limpiar el video
            //    para que FFmpeg caiga a la imagen de marca.
            bool anyActiveStreams = RtmpStreamService.Instance.ActiveCount > 0;
            // Only local video files replace the social outputs' source. A local audio file
            // reaches neither branch, so the outputs keep their previous source.
            if (!isNetworkUrl && IsVideoFile(pathOrUrl))
            {
                // If the user declines the restart, the file still plays locally and the live
                // outputs keep their current source.
                if (!anyActiveStreams || ConfirmRestartLiveSocialStreams())
                {
                    Log.Information("VideoPlayer: notificando video activo → {P}", pathOrUrl);
                    // Fire-and-forget: the task is discarded, so any failure is not observed here.
                    _ = RtmpStreamService.Instance.SetCurrentVideoAsync(pathOrUrl);
                }
            }
            else if (isNetworkUrl)
            {
                if (!anyActiveStreams || ConfirmRestartLiveSocialStreams(
                        "con la imagen de marca (no se puede transmitir una URL de stream)"))
                {
                    // Passing null clears the source, because a network stream URL is not
                    // forwarded to the social outputs.
                    _ = RtmpStreamService.Instance.SetCurrentVideoAsync(null);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo cargar el medio:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// Confirmación antes de un cambio de source del video social que reinicie FFmpeg.
    /// `actionDescription` viaja en la frase: ej "con la imagen de marca"
    ///                                       ó "con la nueva fuente".
    private static bool ConfirmRestartLiveSocialStreams(string actionDescription = "con la nueva fuente")
    {
        // Reads the active count again to build the message. For example, 1 gives "1 transmisión
        // en vivo activa", and 3 gives "3 transmisiones en vivo activas".
        int n = RtmpStreamService.Instance.ActiveCount;
        string plural = n == 1 ? "1 transmisión en vivo activa" : $"{n} transmisiones en vivo activas";
        string msg = $"Tienes {plural} hacia redes sociales.\n\n"
                   + $"Esta acción las reiniciará {actionDescription}. ¿Continuar?";
        var res = MessageBox.Show(msg, "Transmisión en vivo activa",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Closing the box or choosing No both return false, which cancels the source change.
        return res == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Clears the social video source. When streams are live it first asks the user, and on refusal
    /// it leaves the current source in place.
    /// </summary>
    private static void ClearSocialVideoSourceWithConfirm()
    {
        if (RtmpStreamService.Instance.ActiveCount > 0
            && !ConfirmRestartLiveSocialStreams("con la imagen de marca"))
            return;
        _ = RtmpStreamService.Instance.SetCurrentVideoAsync(null);
    }

    /// <summary>
    /// Comparison is on the lowercased extension, so "Clip.MP4" counts as video.
    /// </summary>
    private static bool IsVideoFile(string path)
        => VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // ── M3U parser ────────────────────────────────────────────────
    private void ParseAndLoadM3U(string filePath)
    {
        try
        {
            // The whole file is read at once, and an I/O error is reported through the catch
            // below.
            var lines = File.ReadAllLines(filePath);
            // A title from an #EXTINF line is held until the next entry line uses it.
            string? pendingTitle = null;
            int count = 0;
            // Entries are appended to the existing playlist rather than replacing it.
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
                {
                    // The title is everything after the first comma. For example,
                    // "#EXTINF:-1,Evening News" followed by "clip.mp4" gives an item titled
                    // "Evening News".
                    int c = line.IndexOf(',');
                    pendingTitle = c >= 0 ? line[(c+1)..].Trim() : null;
                }
                else if (!line.StartsWith('#') && !string.IsNullOrWhiteSpace(line))
                {
                    var title = pendingTitle ?? Path.GetFileNameWithoutExtension(line);
                    // ResolveEntry receives the playlist file's own path together with the raw
                    // entry text to produce the stored path or URL.
                    _playlist.Add(new(title, M3UService.ResolveEntry(filePath, line)));
                    pendingTitle = null;
                    count++;
                }
            }
            RenderPlaylist();
            // Starts playback only when entries were added and nothing was selected. It then plays
            // index 0, which is the first item of the whole list.
            if (count > 0 && _currentIdx < 0)
            {
                _currentIdx = 0;
                LoadMedia(_playlist[0].Path, _playlist[0].Title);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al leer M3U:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ── Transporte ────────────────────────────────────────────────
    private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // With nothing loaded, the button opens the file dialog instead of toggling playback.
        if (MediaPlayer.Source == null) { BtnAbrirArchivo_Click(sender, e); return; }
        if (_isPlaying) { MediaPlayer.Pause(); _isPlaying = false; _posTimer.Stop(); }
        else            { MediaPlayer.Play();  _isPlaying = true;  _posTimer.Start(); }
        UpdatePlayBtn();
    }

    /// <summary>
    /// Wraps backwards: at index 0 of 3 items, (0 - 1 + 3) % 3 = 2 selects the last item.
    /// </summary>
    private void BtnPrev_Click(object sender, RoutedEventArgs e)
    {
        if (_playlist.Count == 0) return;
        _currentIdx = (_currentIdx - 1 + _playlist.Count) % _playlist.Count;
        LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title);
        RenderPlaylist();
    }

    /// <summary>
    /// Wraps forwards: at index 2 of 3 items, (2 + 1) % 3 = 0. From -1 it goes to the first item.
    /// </summary>
    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (_playlist.Count == 0) return;
        _currentIdx = (_currentIdx + 1) % _playlist.Count;
        LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title);
        RenderPlaylist();
    }

    /// <summary>
    /// Unloads the media but keeps the playlist and _currentIdx, so Prev and Next still work from
    /// the same position.
    /// </summary>
    private void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        MediaPlayer.Stop();
        MediaPlayer.Source = null;
        _isPlaying = false; _posTimer.Stop();
        TxtCurrentTime.Text = "00:00";
        SliderPos.Value = 0; TxtNowTitle.Text = "Ningún medio cargado";
        PanelPlaceholder.Visibility = Visibility.Visible;
        UpdatePlayBtn();
        // Called last, so the local player is already reset whether or not the user agrees to
        // restart the live outputs.
        ClearSocialVideoSourceWithConfirm();
    }

    /// <summary>
    /// Maps the 0–100 slider to MediaElement's 0–1 volume. For example, 80 becomes 0.8.
    /// </summary>
    private void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        => MediaPlayer.Volume = e.NewValue / 100.0;

    private void SliderPos_PreviewMouseDown(object sender, MouseButtonEventArgs e) => _isDragging = true;
    private void SliderPos_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Seeks only at the end of a drag that began on the slider, and then lets PosTick resume.
        if (!_isDragging) return; _isDragging = false;
        // The slider holds a percentage. For example, 25 on a 200 s clip seeks to 25 / 100 × 200 =
        // 50 s. Media without a known duration, such as live streams, is not seeked.
        if (MediaPlayer.NaturalDuration.HasTimeSpan)
            MediaPlayer.Position = TimeSpan.FromSeconds(SliderPos.Value / 100.0 * MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e) => OpenFullscreen();

    /// <summary>
    /// Moves playback into a borderless, topmost, maximized window with its own MediaElement, then
    /// hands the position back to the inline player when that window closes.
    /// </summary>
    private void OpenFullscreen()
    {
        if (_fullscreenWin != null) { _fullscreenWin.Activate(); return; }
        if (MediaPlayer.Source == null) return;

        // Captures the source, position and volume before pausing, so the fullscreen player can
        // continue from the same point.
        var src    = MediaPlayer.Source;
        var pos    = MediaPlayer.Position;
        double vol = MediaPlayer.Volume;
        MediaPlayer.Pause(); _isPlaying = false; _posTimer.Stop(); UpdatePlayBtn();

        // Manual loaded behavior lets the code drive the element with Play and Stop calls.
        var fsPlayer = new MediaElement
        {
            LoadedBehavior   = MediaState.Manual,
            UnloadedBehavior = MediaState.Stop,
            Stretch          = Stretch.Uniform,   // Uniform = ajusta a la pantalla manteniendo proporción
            Volume           = vol
        };

        // Botón Salir — esquina superior derecha, invisible hasta mouse-move
        var exitBtn = new Button
        {
            Content             = "  ✕  Salir de pantalla completa  [Esc / F11]  ",
            Padding             = new Thickness(16, 8, 16, 8),
            Background          = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)),
            Foreground          = Brushes.White,
            BorderThickness     = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Top,
            Margin              = new Thickness(0, 14, 14, 0),
            Cursor              = Cursors.Hand,
            Opacity             = 0,
            FontSize            = 13
        };

        // Grid: video al fondo (área negra), botón encima
        var root = new Grid { Background = Brushes.Black };
        // Child order sets the z-order, so the exit button is drawn over the video.
        root.Children.Add(fsPlayer);   // primero = fondo
        root.Children.Add(exitBtn);    // segundo = encima

        // Without a taskbar entry, the window is closed only through Esc, F11 or the exit button
        // wired below.
        var fsWin = new Window
        {
            Content         = root,
            WindowStyle     = WindowStyle.None,
            WindowState     = WindowState.Maximized,
            Background      = Brushes.Black,
            Topmost         = true,
            ShowInTaskbar   = false
        };

        // Auto-ocultar botón tras 2.5 s sin movimiento de mouse
        var hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        // Fires 2.5 s after the last mouse move and hides both the exit button and the cursor.
        hideTimer.Tick += (_, _) =>
        {
            exitBtn.Opacity       = 0;
            fsWin.Cursor          = Cursors.None;
            hideTimer.Stop();
        };

        // Stop followed by Start restarts the countdown, so the button stays visible while the
        // mouse keeps moving.
        fsWin.MouseMove += (_, _) =>
        {
            exitBtn.Opacity = 1;
            fsWin.Cursor    = Cursors.Arrow;
            hideTimer.Stop(); hideTimer.Start();
        };

        // The seek waits for MediaOpened, because the element has not loaded the media before
        // then.
        fsPlayer.MediaOpened += (_, _) => fsPlayer.Position = pos;

        // Clears _fullscreenWin so fullscreen can be reopened, and reads the fullscreen player's
        // position before stopping it.
        fsWin.Closed += (_, _) =>
        {
            _fullscreenWin = null;
            hideTimer.Stop();
            var resumePos = fsPlayer.Position;
            fsPlayer.Stop();

            // MediaOpened handler: resume posición exacta del fullscreen
            void OnFsReloaded(object? s2, RoutedEventArgs e2)
            {
                MediaPlayer.MediaOpened -= OnFsReloaded;
                MediaPlayer.Position = resumePos;
            }

            // Resumes inline playback after the close handling has finished. If the inline source
            // still equals the captured one, the code seeks directly; otherwise it reassigns the
            // source and seeks once the media opens.
            Dispatcher.InvokeAsync(() =>
            {
                if (MediaPlayer.Source == src)
                    MediaPlayer.Position = resumePos;
                else
                {
                    MediaPlayer.MediaOpened += OnFsReloaded;
                    MediaPlayer.Source = src;
                }
                MediaPlayer.Play();
                _isPlaying = true;
                _posTimer.Start();
                UpdatePlayBtn();
            });
        };

        // Shortcuts: Esc, F11
        fsWin.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Escape || ke.Key == Key.F11) fsWin.Close();
        };

        exitBtn.Click += (_, _) => fsWin.Close();

        // Stored before Show, so a repeated call during opening finds the window and only
        // activates it.
        _fullscreenWin = fsWin;
        fsPlayer.Source = src;
        fsWin.Show();
        fsPlayer.Play();
    }

    // ── Carga de archivos ─────────────────────────────────────────
    private static bool IsAudio(string path)
        => AudioExts.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// The dialog replaces the playlist only when the playlist is empty; otherwise the chosen files
    /// are appended.
    /// </summary>
    private void BtnAbrirArchivo_Click(object sender, RoutedEventArgs e) =>
        OpenAndAddFiles(clearFirst: !_playlist.Any()); // al inicio limpia; agregar si mas de uno

    // El + siempre AGREGA
    private void BtnAddFiles_Click(object sender, RoutedEventArgs e) =>
        OpenAndAddFiles(clearFirst: false);

    /// <summary>
    /// Adds the chosen files and skips paths already in the list. Playback starts at the first
    /// newly added file only if nothing is playing.
    /// </summary>
    private void OpenAndAddFiles(bool clearFirst)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Agregar archivos a la playlist",
            Filter = "Video y Audio|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.ts;*.m4v;*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|Todos|*.*",
            Multiselect = true
        };
        // Cancelling the dialog returns before anything is cleared, so the playlist stays as it
        // was.
        if (dlg.ShowDialog() != true) return;

        if (clearFirst) _playlist.Clear();

        // firstNew is the index of the first appended file. For example, with 2 items and 3 picks
        // of which 1 is a duplicate, firstNew is 2, the count becomes 4, and index 2 is loaded.
        int firstNew = _playlist.Count;
        foreach (var f in dlg.FileNames)
            if (!_playlist.Any(p => p.Path == f))
                _playlist.Add(new(Path.GetFileNameWithoutExtension(f), f));

        RenderPlaylist();

        if (!_isPlaying && firstNew < _playlist.Count)
        {
            _currentIdx = firstNew;
            LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title);
        }
    }

    private void BtnCargarM3U_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Cargar Lista M3U",
            Filter = "Listas de reproducción|*.m3u;*.m3u8;*.pls|Todos|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        ParseAndLoadM3U(dlg.FileName);
    }

    /// <summary>
    /// Builds a small modal window that asks for a stream address and hands it to LoadMedia under
    /// the title "Stream en vivo".
    /// </summary>
    private void BtnUrlStream_Click(object sender, RoutedEventArgs e)
    {
        var win = new Window
        {
            Title = "URL de Stream", Width = 480, Height = 155,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(13, 13, 26)),
            Foreground = Brushes.White
        };
        var sp = new StackPanel { Margin = new Thickness(20) };
        sp.Children.Add(new TextBlock { Text = "URL del stream (RTMP, HLS, HTTP):", Foreground = Brushes.White, Margin = new Thickness(0,0,0,6) });
        var txt = new TextBox { Text = "rtmp://", Padding = new Thickness(8,6,8,6),
            Background = new SolidColorBrush(Color.FromRgb(22,22,42)),
            Foreground = Brushes.White, BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(124,58,237)),
            CaretBrush = Brushes.White, Margin = new Thickness(0,0,0,12) };
        var btn = new Button { Content="Cargar Stream", HorizontalAlignment=HorizontalAlignment.Right,
            Padding=new Thickness(16,8,16,8) };
        btn.SetResourceReference(StyleProperty, "BtnPrimary");
        btn.Click += (_, _) =>
        {
            var url = txt.Text.Trim();
            if (!string.IsNullOrWhiteSpace(url) && url != "rtmp://")
            { _currentIdx = _playlist.Count; LoadMedia(url, "Stream en vivo"); }
            win.Close();
        };
        sp.Children.Add(txt); sp.Children.Add(btn);
        win.Content = sp;
        win.ShowDialog();
    }

    /// <summary>
    /// Unlike Stop, this also empties the playlist and resets _currentIdx to -1 and the total-time
    /// label before the social source is cleared.
    /// </summary>
    private void BtnLimpiarPlaylist_Click(object sender, RoutedEventArgs e)
    {
        MediaPlayer.Stop(); MediaPlayer.Source = null;
        _playlist.Clear(); _currentIdx = -1; _isPlaying = false;
        _posTimer.Stop();
        SliderPos.Value = 0; TxtCurrentTime.Text = "00:00";
        TxtTotalTime.Text = "00:00"; TxtNowTitle.Text = "Ningún medio cargado";
        PanelPlaceholder.Visibility = Visibility.Visible;
        UpdatePlayBtn(); RenderPlaylist();
        ClearSocialVideoSourceWithConfirm();
    }

    // ── SideNav ───────────────────────────────────────────────────
    private void SideNav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire before the named XAML panel exists, so the call is ignored
        // until it does.
        if (PlaylistPanel == null) return;
        // An item without a tag is treated as the player view.
        var tag = (SideNav.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "Player";
        if (tag == "Player")
        {
            TxtPanelTitle.Text = "Lista de Reproducción";
            BtnClearList.Visibility = Visibility.Visible;
            RenderPlaylist();
        }
        else
        {
            // The clear button acts on the local playlist, so it is hidden on catalog tabs.
            BtnClearList.Visibility = Visibility.Collapsed;
            ShowCatalogPanel(tag);
        }
    }

    /// <summary>
    /// Fills the shared PlaylistPanel with catalog content for the given side-nav tag. The playlist
    /// view is restored only through RenderPlaylist.
    /// </summary>
    private void ShowCatalogPanel(string tag)
    {
        PlaylistPanel.Children.Clear();
        IEnumerable<M3UEntry> entries;
        switch (tag)
        {
            // The M3U tab shows one card per imported list and returns early, so the entry-list
            // code below does not run for it.
            case "M3U":
                TxtPanelTitle.Text = "Listas M3U";
                var lists = M3UService.Instance.Lists;
                if (!lists.Any()) { AddEmptyMsg("Sin listas importadas.\nVe a Biblioteca → + Agregar → Importar M3U"); return; }
                foreach (var list in lists) PlaylistPanel.Children.Add(BuildM3UListCard(list));
                return;
            case "Live":      entries = M3UService.Instance.AllLive;    TxtPanelTitle.Text = "Canales TV";  break;
            case "Series":    entries = M3UService.Instance.AllSeries;  TxtPanelTitle.Text = "Series";       break;
            case "Movie":     entries = M3UService.Instance.AllMovies;  TxtPanelTitle.Text = "Películas";    break;
            case "Favorites": entries = M3UService.Instance.AllFavs;    TxtPanelTitle.Text = "Favoritos";    break;
            // An unknown tag shows its own name as the title and falls through to the empty
            // message.
            default:          entries = Enumerable.Empty<M3UEntry>();   TxtPanelTitle.Text = tag;            break;
        }
        // Materialized once, so the count check and the card loop use the same snapshot of the
        // service's entries.
        var list_e = entries.ToList();
        if (list_e.Count == 0) { AddEmptyMsg("Sin contenido.\nImporta una lista M3U desde Biblioteca."); return; }
        foreach (var entry in list_e) PlaylistPanel.Children.Add(BuildEntryCard(entry));
    }

    /// <summary>
    /// Builds a card with the list's name and per-category counts, plus a button that makes the
    /// list the current playlist.
    /// </summary>
    private Border BuildM3UListCard(M3UList list)
    {
        var grid = new Grid { Margin = new Thickness(0,0,0,2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stats = new StackPanel { Margin = new Thickness(4,0,4,0) };
        stats.Children.Add(new TextBlock { Text=list.Name, FontWeight=FontWeights.SemiBold,
            Foreground=Brushes.White, FontSize=12, TextTrimming=TextTrimming.CharacterEllipsis });
        stats.Children.Add(new TextBlock { Text=$"📡 {list.LiveCount}  🎬 {list.SeriesCount}  🎥 {list.MovieCount}",
            FontSize=10, Foreground=new SolidColorBrush(Color.FromArgb(160,160,160,200)) });
        Grid.SetColumn(stats, 0); grid.Children.Add(stats);

        var btn = new Button { Content="Cargar", FontSize=10, Padding=new Thickness(8,3,8,3) };
        btn.SetResourceReference(StyleProperty, "BtnPrimary");
        // Replaces the whole playlist with the list's entries, without the duplicate check, and
        // plays the first entry. Selecting side-nav index 0 then re-runs SideNav_SelectionChanged
        // when the selection changes.
        btn.Click += (_, _) =>
        {
            _playlist.Clear();
            foreach (var e in list.Entries) _playlist.Add(new PlaylistItem(e.Title, e.Url));
            RenderPlaylist();
            if (_playlist.Count > 0) { _currentIdx = 0; LoadMedia(_playlist[0].Path, _playlist[0].Title); }
            SideNav.SelectedIndex = 0;
        };
        Grid.SetColumn(btn, 1); grid.Children.Add(btn);

        return new Border
        {
            Margin          = new Thickness(0,0,0,4),
            Padding         = new Thickness(10,8,10,8),
            CornerRadius    = new CornerRadius(6),
            Cursor          = Cursors.Hand,
            Background      = new SolidColorBrush(Color.FromArgb(30,124,58,237)),
            BorderBrush     = new SolidColorBrush(Color.FromArgb(60,124,58,237)),
            BorderThickness = new Thickness(1),
            Child           = grid
        };
    }

    /// <summary>
    /// Builds a clickable catalog row with its title, optional group and favorite toggle. Clicking
    /// the row plays the entry through LoadMedia, which adds it to the playlist if its URL is not
    /// yet listed.
    /// </summary>
    private Border BuildEntryCard(M3UEntry entry)
    {
        var border = new Border
        {
            Margin          = new Thickness(0,0,0,2),
            Padding         = new Thickness(10,7,10,7),
            CornerRadius    = new CornerRadius(6),
            Cursor          = Cursors.Hand,
            Background      = new SolidColorBrush(Color.FromArgb(0,0,0,0)),
        };
        // Hover only tints the transparent background and restores it on leave.
        border.MouseEnter += (_, _) => border.Background = new SolidColorBrush(Color.FromArgb(30,255,255,255));
        border.MouseLeave += (_, _) => border.Background = new SolidColorBrush(Color.FromArgb(0,0,0,0));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition{ Width=new GridLength(1,GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto });

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text=entry.Title, FontSize=11, FontWeight=FontWeights.SemiBold,
            Foreground=Brushes.White, TextTrimming=TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(entry.Group))
            stack.Children.Add(new TextBlock { Text=entry.Group, FontSize=9,
                Foreground=new SolidColorBrush(Color.FromArgb(140,160,160,200)) });
        Grid.SetColumn(stack,0); grid.Children.Add(stack);

        var favBtn = new Button { Content = entry.IsFavorite ? "★" : "☆",
            FontSize=12, Width=22, Height=22,
            Background=Brushes.Transparent, BorderThickness=new Thickness(0),
            VerticalAlignment=VerticalAlignment.Center,
            Foreground=entry.IsFavorite ? new SolidColorBrush(Color.FromRgb(245,158,11))
                                        : new SolidColorBrush(Color.FromArgb(100,160,160,200)) };
        favBtn.Click += (_, _) =>
        {
            // After toggling, the current catalog tab is rebuilt so the star and the Favorites tab
            // reflect the change. Without a selected tag it falls back to "Live".
            M3UService.Instance.ToggleFavorite(entry.Url);
            ShowCatalogPanel(SideNav.SelectedItem is ListBoxItem li ? li.Tag?.ToString() ?? "Live" : "Live");
        };
        Grid.SetColumn(favBtn,1); grid.Children.Add(favBtn);

        border.Child = grid;
        border.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount < 1) return;
            LoadMedia(entry.Url, entry.Title);
            // Returns to the first side-nav item after starting playback.
            SideNav.SelectedIndex = 0;
        };
        return border;
    }

    /// <summary>
    /// Appends a centered, wrapped notice to PlaylistPanel. Callers clear the panel first.
    /// </summary>
    private void AddEmptyMsg(string text) =>
        PlaylistPanel.Children.Add(new TextBlock
        {
            Text=text, FontSize=11, TextAlignment=TextAlignment.Center, TextWrapping=TextWrapping.Wrap,
            Foreground=new SolidColorBrush(Color.FromArgb(120,160,160,200)),
            Margin=new Thickness(8,20,8,0)
        });

    // ── Eventos MediaElement ──────────────────────────────────────
    private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        // The placeholder is hidden only once media has actually opened.
        PanelPlaceholder.Visibility = Visibility.Collapsed;
        // Media without a known duration, such as a live stream, is labeled "En vivo" instead of a
        // total time.
        if (MediaPlayer.NaturalDuration.HasTimeSpan)
        {
            var d = MediaPlayer.NaturalDuration.TimeSpan;
            TxtTotalTime.Text = FormatTime(d);
        }
        else TxtTotalTime.Text = "En vivo";
        // Falls back to a generic title when _currentIdx is outside the playlist.
        var title = _currentIdx >= 0 && _currentIdx < _playlist.Count ? _playlist[_currentIdx].Title : "Reproduciendo";
        TxtNowTitle.Text = title;
        AppState.UpdateNowPlaying(title, "Video Player");
        // Re-rendered here so the row highlight follows the item that actually opened.
        RenderPlaylist();
    }

    /// <summary>
    /// Advances to the next item, but stops at the end of the list rather than wrapping as BtnNext
    /// does.
    /// </summary>
    private void MediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        _posTimer.Stop(); _isPlaying = false;
        if (_currentIdx + 1 < _playlist.Count)
        { _currentIdx++; LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title); RenderPlaylist(); }
        else { UpdatePlayBtn(); SliderPos.Value = 0; TxtCurrentTime.Text = "00:00"; }
    }

    /// <summary>
    /// Logs the failure and skips to the next item with the same rule as MediaEnded, so a run of
    /// broken entries is stepped through until one opens or the list ends.
    /// </summary>
    private void MediaPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _isPlaying = false; _posTimer.Stop();
        var title = _currentIdx >= 0 && _currentIdx < _playlist.Count ? _playlist[_currentIdx].Title : "(desconocido)";
        Log.Warning(e.ErrorException, "VideoPlayerView: fallo reproduciendo {Title}", title);
        if (_currentIdx + 1 < _playlist.Count)
        { _currentIdx++; LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title); RenderPlaylist(); }
        else { UpdatePlayBtn(); SliderPos.Value = 0; TxtCurrentTime.Text = "00:00"; }
    }

    /// <summary>
    /// Skipped while the user drags the slider and for media without a known duration. For example,
    /// 30 s into a 120 s clip gives a slider value of 30 / 120 × 100 = 25.
    /// </summary>
    private void PosTick(object? sender, EventArgs e)
    {
        if (_isDragging || !MediaPlayer.NaturalDuration.HasTimeSpan) return;
        var pos = MediaPlayer.Position;
        var dur = MediaPlayer.NaturalDuration.TimeSpan;
        TxtCurrentTime.Text = FormatTime(pos);
        SliderPos.Value = dur.TotalSeconds > 0 ? pos.TotalSeconds / dur.TotalSeconds * 100.0 : 0;
    }

    // ── Playlist render ───────────────────────────────────────────
    private void RenderPlaylist()
    {
        // The count label may not exist yet, so it is updated only when present.
        if (TxtPlaylistCount != null)
            TxtPlaylistCount.Text = _playlist.Count.ToString();

        PlaylistPanel.Children.Clear();
        // An empty playlist gets a placeholder with buttons to add files or load an M3U instead of
        // rows.
        if (_playlist.Count == 0)
        {
            var sp = new StackPanel { Margin = new Thickness(4,24,4,4), HorizontalAlignment = HorizontalAlignment.Center };

            var iconBorder = new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0,0,0,14),
                Background = new SolidColorBrush(Color.FromRgb(16,16,46)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(32,32,80)),
                BorderThickness = new Thickness(1)
            };
            iconBorder.Child = new TextBlock { Text="♫", FontSize=26,
                Foreground=new SolidColorBrush(Color.FromRgb(48,48,96)),
                HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center };
            sp.Children.Add(iconBorder);

            sp.Children.Add(new TextBlock { Text="Playlist vacía",
                Foreground=new SolidColorBrush(Color.FromRgb(80,80,144)), FontSize=13, FontWeight=FontWeights.SemiBold,
                TextAlignment=TextAlignment.Center, Margin=new Thickness(0,0,0,4) });
            sp.Children.Add(new TextBlock { Text="Agrega archivos de audio o video.\nSe reproducirán uno tras otro.",
                Foreground=new SolidColorBrush(Color.FromArgb(130,120,120,180)), FontSize=11,
                TextAlignment=TextAlignment.Center, TextWrapping=TextWrapping.Wrap,
                Margin=new Thickness(0,0,0,18) });

            var addBtn = new Button
            {
                Content = "+ Agregar Archivos",
                Padding = new Thickness(16,8,16,8), HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0,0,0,6)
            };
            addBtn.SetResourceReference(StyleProperty, "BtnPrimary");
            addBtn.Click += (_,_) => OpenAndAddFiles(false);
            sp.Children.Add(addBtn);

            var m3uBtn = new Button { Content="Cargar M3U", Padding=new Thickness(14,6,14,6),
                HorizontalAlignment=HorizontalAlignment.Center, Cursor=Cursors.Hand };
            m3uBtn.SetResourceReference(StyleProperty, "BtnGhost");
            m3uBtn.Click += (_,_) => BtnCargarM3U_Click(m3uBtn, new RoutedEventArgs());
            sp.Children.Add(m3uBtn);

            PlaylistPanel.Children.Add(sp);
            return;
        }

        for (int i = 0; i < _playlist.Count; i++)
        {
            var item    = _playlist[i];
            // A per-iteration copy, so each row's handlers keep their own index rather than the
            // final loop value.
            int idx     = i;
            // Only the active row gets a left accent border and tinted background.
            bool active = idx == _currentIdx;
            bool isA    = IsAudio(item.Path);

            var border = new Border
            {
                Margin       = new Thickness(0,0,0,2),
                Padding      = new Thickness(8,7,8,7),
                CornerRadius = new CornerRadius(8),
                Cursor       = Cursors.Hand,
                BorderThickness = active ? new Thickness(2,0,0,0) : new Thickness(0),
                BorderBrush  = new SolidColorBrush(Color.FromRgb(124,58,237)),
                Background   = active
                    ? new SolidColorBrush(Color.FromArgb(40,124,58,237))
                    : new SolidColorBrush(Color.FromArgb(0,0,0,0)),
                ToolTip      = item.Path
            };
            // Hover tinting skips the active row so its highlight is kept. It re-reads _currentIdx
            // at event time.
            border.MouseEnter += (_,_) => { if (idx != _currentIdx) border.Background = new SolidColorBrush(Color.FromRgb(15,15,42)); };
            border.MouseLeave += (_,_) => { if (idx != _currentIdx) border.Background = new SolidColorBrush(Color.FromArgb(0,0,0,0)); };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center,
                Background = isA
                    ? new SolidColorBrush(Color.FromArgb(50,124,58,237))
                    : new SolidColorBrush(Color.FromArgb(50,249,115,22))
            };
            icon.Child = new TextBlock
            {
                Text = isA ? "♪" : "▶",
                FontSize = isA ? 11 : 9,
                Foreground = isA ? new SolidColorBrush(Color.FromRgb(167,139,250)) : new SolidColorBrush(Color.FromRgb(251,146,60)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = isA ? new Thickness(0) : new Thickness(1,0,0,0)
            };
            Grid.SetColumn(icon, 0); grid.Children.Add(icon);

            // Inactive rows show a 1-based number, such as "3. Title", while the active row shows
            // a leading ▶ marker instead.
            var titleTxt = new TextBlock
            {
                Text = active ? item.Title : $"{idx+1}. {item.Title}",
                Foreground = active ? new SolidColorBrush(Color.FromRgb(167,139,250)) : new SolidColorBrush(Color.FromRgb(200,200,240)),
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8,0,4,0)
            };
            if (active)
            {
                var activeStack = new StackPanel { Orientation = Orientation.Horizontal };
                activeStack.Children.Add(new TextBlock { Text = "▶ ", FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(167,139,250)),
                    VerticalAlignment = VerticalAlignment.Center });
                activeStack.Children.Add(titleTxt);
                Grid.SetColumn(activeStack, 1);
                grid.Children.Add(activeStack);
            }
            else
            {
                Grid.SetColumn(titleTxt, 1);
                grid.Children.Add(titleTxt);
            }

            var btn = new Button
            {
                Width = 20, Height = 20, Cursor = Cursors.Hand,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Quitar de la playlist",
                FocusVisualStyle = null,
                Opacity = 0.4
            };
            var delBtn = btn;
            delBtn.Content = new TextBlock { Text = "✕", FontSize = 10,
                Foreground = Brushes.White };
            delBtn.MouseEnter += (_,_) => delBtn.Opacity = 1;
            delBtn.MouseLeave += (_,_) => delBtn.Opacity = 0.4;
            // Handled stops the Click from being processed further up the tree.
            delBtn.Click += (_,e2) =>
            {
                e2.Handled = true;
                // Removing the current item plays whatever moved into its slot. If it was the last
                // item, playback is stopped and reset instead.
                if (idx == _currentIdx)
                {
                    _playlist.RemoveAt(idx);
                    if (idx < _playlist.Count)
                    { _currentIdx = idx; LoadMedia(_playlist[_currentIdx].Path, _playlist[_currentIdx].Title); }
                    else
                    {
                        _currentIdx = -1;
                        MediaPlayer.Stop(); MediaPlayer.Source = null;
                        _isPlaying = false; _posTimer.Stop();
                        TxtCurrentTime.Text = "00:00"; SliderPos.Value = 0;
                        TxtNowTitle.Text = "Ningún medio cargado";
                        PanelPlaceholder.Visibility = Visibility.Visible;
                        UpdatePlayBtn();
                        ClearSocialVideoSourceWithConfirm();
                    }
                }
                else
                {
                    // Removing an item before the current one shifts it down by one. For example,
                    // with current 3, removing 1 leaves current 2, still on the same item.
                    if (idx < _currentIdx) _currentIdx--;
                    _playlist.RemoveAt(idx);
                }
                RenderPlaylist();
            };
            Grid.SetColumn(btn, 2); grid.Children.Add(btn);

            border.Child = grid;
            border.MouseLeftButtonDown += (_, e) =>
            {
                // Presses whose source is a Button are ignored, so the delete button does not also
                // select its row.
                if (e.Source is Button) return;
                _currentIdx = idx; LoadMedia(item.Path, item.Title); RenderPlaylist();
            };
            PlaylistPanel.Children.Add(border);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────
    private void UpdatePlayBtn() => IcoPlayPause.Text = _isPlaying ? "⏸" : "▶";

    /// <summary>
    /// Hours appear only from one hour up. For example, 3725 s gives "1:02:05" and 125 s gives
    /// "02:05".
    /// </summary>
    private static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
}
