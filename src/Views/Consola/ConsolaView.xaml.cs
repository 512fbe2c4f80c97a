/*
 * Manages song playlists as clickable tabs and shows the active list's tracks as rows that are
 * rebuilt in code. It feeds the radio engine's decks and auto-DJ from those rows. All view state
 * lives in the four fields below, and every change to them is followed by RenderTabs or
 * RenderTracks, which clear their panel and rebuild every child with fresh handlers. A one-second
 * timer calls RefreshTransportUI, which reads which deck is playing and rebuilds the rows only
 * when the playing file changes. Auto-DJ and playlist-service events are pushed onto the UI thread
 * with Dispatcher.Invoke and are unsubscribed when the view unloads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using Separator = System.Windows.Controls.Separator;
using Window = System.Windows.Window;

namespace StreamBoss.Views.Consola;

/// <summary>
/// Consola — listas de canciones para los decks. Simple y ordenado:
/// un picker de listas (pestañas) y la grilla de pistas de la lista activa.
/// - Listas: pestañas "Lista 1", "Lista 2"… — doble clic renombra, "+" crea una nueva.
/// - Cargar: con los botones o con el menú del botón derecho sobre las pistas.
/// - Reproducir: doble clic en la pista → al deck A. "▶ Todo" = DJ automático por la
///   lista entera.
/// - Reordenar: con ↑/↓ de la pista.
/// </summary>
public partial class ConsolaView : UserControl
{
    /// <summary>
    /// Active playlist, held by object reference; RenderTabs keeps it only while some list with the
    /// same Id still exists, otherwise it falls back to the first list.
    /// </summary>
    private Playlist? _selected;
    /// <summary>
    /// Track whose row is highlighted; rows compare against it by reference, and removal looks it
    /// up with IndexOf in the active list.
    /// </summary>
    private PlaylistItem? _selectedTrack;
    /// <summary>
    /// File path of the deck that RefreshTransportUI last saw playing, or null when neither deck
    /// plays; rows whose path matches it case-insensitively are drawn as "now playing".
    /// </summary>
    private string? _nowPlayingPath;
    /// <summary>
    /// Empty or whitespace means no filtering; the filter only changes which rows are drawn, never
    /// the list itself.
    /// </summary>
    private string _searchFilter = "";
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher it was created on, so the refresh runs on
    /// the UI thread without Invoke.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ConsolaView()
    {
        InitializeComponent();

        // El menú de carga vive en el ContextMenu del área de pistas y se abre con botón
        // derecho (deja libre el botón izquierdo para seleccionar).
        TracksScroll.ContextMenu = new ContextMenu();

        // RenderTabs runs first because it is what guarantees a selected list before RenderTracks
        // reads _selected.
        RenderTabs();
        RenderTracks();
        RefreshTransportUI();

        // Handlers are attached as method groups so the same delegates can be detached in
        // Unloaded.
        var autoDJ = RadioEngineService.Instance.AutoDJ;
        autoDJ.LoadTrackRequested += OnAutoDJLoadTrack;
        autoDJ.PlayDeckRequested += OnAutoDJPlayDeck;
        autoDJ.AutoDJEnded += OnAutoDJEnded;
        PlaylistService.PlaylistsChanged += OnPlaylistsChanged;

        // Repintar la lista al cambiar qué pista está sonando (resalta su fila).
        _statusTimer.Tick += (_, _) => RefreshTransportUI();
        _statusTimer.Start();

        // The engine and playlist service outlive this view; detaching here stops them from
        // calling into a view that is gone and from keeping it in memory.
        Unloaded += (_, _) =>
        {
            autoDJ.LoadTrackRequested -= OnAutoDJLoadTrack;
            autoDJ.PlayDeckRequested -= OnAutoDJPlayDeck;
            autoDJ.AutoDJEnded -= OnAutoDJEnded;
            PlaylistService.PlaylistsChanged -= OnPlaylistsChanged;
            _statusTimer.Stop();
        };
    }

    // El DJ automático pide cargar/arrancar en el hilo de UI.
    private void OnAutoDJLoadTrack(string deck, string filePath)
        => Dispatcher.Invoke(() => RadioEngineService.Instance.LoadDeck(deck, filePath));

    /// <summary>
    /// Only refreshes the display; the deck itself is started by the auto-DJ.
    /// </summary>
    private void OnAutoDJPlayDeck(string deck)
        => Dispatcher.Invoke(RefreshTransportUI);

    private void OnAutoDJEnded()
        => Dispatcher.Invoke(RefreshTransportUI);

    // Las listas cambiaron — se repintan las pestañas.
    private void OnPlaylistsChanged() => Dispatcher.Invoke(RenderTabs);

    // ===================== Listas (pestañas) =====================

    private void RenderTabs()
    {
        // An empty store is never shown: a "Lista 1" is created so there is always at least one
        // tab and a non-null selection below.
        var all = PlaylistService.Instance.GetAll();
        if (all.Count == 0) all = new List<Playlist> { PlaylistService.Instance.Create("Lista 1") };
        if (_selected is null || all.All(p => p.Id != _selected.Id))
            _selected = all[0];

        // Tabs are rebuilt from scratch each time, and each handler closes over its own pl.
        PanelPlaylistTabs.Children.Clear();
        foreach (var pl in all)
        {
            var active = pl.Id == _selected.Id;

            var tab = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Background = active ? (Brush)Application.Current.Resources["BrAccent"] : Brushes.Transparent,
                Tag = pl.Id
            };

            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            var label = new TextBlock
            {
                Text = pl.Name, FontSize = 13,
                FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                Foreground = active ? Brushes.White : (Brush)Application.Current.Resources["BrTextMuted"],
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Doble clic para renombrar"
            };
            // ClickCount 2 detects the double click. Marking it handled keeps the second click
            // from reaching the tab's handler, which would rebuild the tabs while the dialog is
            // opening.
            label.MouseLeftButtonDown += (_, e) =>
            {
                // A single click returns unhandled, so it bubbles up to the tab and selects the
                // list.
                if (e.ClickCount != 2) return;
                e.Handled = true;
                var input = new InputDialog("Nombre de la lista", pl.Name) { Owner = Window.GetWindow(this) };
                if (input.ShowDialog() == true)
                    PlaylistService.Instance.Rename(pl.Id, input.Value);
            };
            stack.Children.Add(label);

            // The close mark is only added when there are two or more lists, so the last remaining
            // list cannot be deleted from here.
            if (all.Count > 1)
            {
                var close = new TextBlock
                {
                    Text = " ✕", FontSize = 11, Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = active ? Brushes.White : (Brush)Application.Current.Resources["BrTextMuted"],
                    Margin = new Thickness(8, 0, 0, 0)
                };
                close.MouseLeftButtonDown += (_, e) =>
                {
                    // Handled first so the click does not also bubble to the tab and select the
                    // list being deleted.
                    e.Handled = true;
                    if (MessageBox.Show($"¿Borrar la lista \"{pl.Name}\"?", "Consola",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    PlaylistService.Instance.Delete(pl.Id);
                    // If the active list was deleted, clearing the selection lets RenderTabs fall
                    // back to the first remaining list.
                    if (_selected?.Id == pl.Id) { _selected = null; _selectedTrack = null; }
                    RenderTabs();
                    RenderTracks();
                };
                stack.Children.Add(close);
            }

            tab.Child = stack;
            tab.MouseLeftButtonDown += (_, _) =>
            {
                _selected = pl;
                // Selecting a tab makes pl the active list, then both panels are rebuilt.
                _selectedTrack = null; // las flechas apuntaban a índices de otra lista
                RenderTabs();
                RenderTracks();
            };
            PanelPlaylistTabs.Children.Add(tab);
        }
    }

    private void BtnNewPlaylist_Click(object sender, RoutedEventArgs e)
    {
        // Picks the lowest unused number: with "Lista 1" and "Lista 3" present, i stops at 2 and
        // "Lista 2" is created.
        var names = PlaylistService.Instance.GetAll().Select(p => p.Name).ToHashSet();
        var i = 1;
        while (names.Contains($"Lista {i}")) i++;
        _selected = PlaylistService.Instance.Create($"Lista {i}");
        RenderTabs();
        RenderTracks();
    }

    // ===================== Carga local de archivos/carpetas =====================

    private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;

        var dlg = new OpenFileDialog
        {
            Title = "Agregar canciones",
            Multiselect = true,
            Filter = "Audio|*.mp3;*.wav;*.flac;*.ogg;*.m4a;*.aac;*.wma;*.opus|Todos|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        // Each chosen file is added with its own metadata; the rows are rebuilt once at the end.
        foreach (var file in dlg.FileNames)
            AddFileToSelected(file);

        RenderTracks();
    }

    private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;

        // The WinForms dialog is disposable, and the using disposes it when the method ends.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Elegí una carpeta de música"
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        foreach (var file in EnumerateAudioFiles(dlg.SelectedPath))
            AddFileToSelected(file);

        RenderTracks();
    }

    /// <summary>Recorre la carpeta y subcarpetas, saltando las que no se pueden leer.</summary>
    private IEnumerable<string> EnumerateAudioFiles(string root)
    {
        // Breadth-first walk with a queue instead of recursion. A folder whose listing throws,
        // including the root, is skipped whole. The method is lazy, so folders are read as the
        // caller iterates.
        var pending = new Queue<string>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var dir = pending.Dequeue();
            string[] files;
            string[] subDirs;
            try
            {
                files = Directory.GetFiles(dir);
                subDirs = Directory.GetDirectories(dir);
            }
            catch
            {
                continue;
            }

            foreach (var sub in subDirs) pending.Enqueue(sub);
            foreach (var file in files)
            {
                // Lower-casing lets ".MP3" match; the extension list is the same set the file
                // dialog's audio filter offers.
                if (AudioExtensions.Contains(Path.GetExtension(file).ToLower()))
                    yield return file;
            }
        }
    }

    private static readonly string[] AudioExtensions =
    {
        ".mp3", ".flac", ".ogg", ".wav", ".m4a", ".aac", ".wma", ".opus"
    };

    private void AddFileToSelected(string path)
    {
        // Title, artist and duration all come from the scanner, not from the file name.
        var meta = MediaScannerService.ExtractAudioMetadata(path);
        // Relies on callers having checked _selected for null.
        PlaylistService.Instance.AddItem(_selected!.Id, new PlaylistItem
        {
            FilePath = path, Title = meta.Title, Artist = meta.Artist, Duration = meta.Duration
        });
    }

    // ===================== Pistas =====================

    private void RenderTracks()
    {
        PanelTracks.Children.Clear();
        // With no selected list the panel shows zero tracks and the empty-list message.
        var items = _selected?.Items ?? new List<PlaylistItem>();

        // Singular only for exactly one: 1 gives "1 pista", 0 or 3 give "0 pistas" and "3 pistas".
        TxtPlaylistCount.Text = $"{items.Count} pista{(items.Count == 1 ? "" : "s")}";

        // El filtro es visual: no toca el orden real de la lista.
        var shown = string.IsNullOrWhiteSpace(_searchFilter)
            ? items
            : items.Where(i => i.Title.Contains(_searchFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // The hint is shown whenever no row is drawn, but its wording tells an empty list apart
        // from a search with no hits.
        TxtEmptyPlaylist.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtEmptyPlaylist.Text = items.Count == 0
            ? "Esta lista está vacía — usá \"Agregar archivos\" o \"Agregar carpeta\" para empezar."
            : "Ninguna pista coincide con la búsqueda.";

        // El índice que pasa a las flechas es el REAL dentro de la lista, no el que se
        // muestra — así mover con el buscador activo no tira la operación al lugar equivocado.
        for (var i = 0; i < shown.Count; i++)
            PanelTracks.Children.Add(BuildTrackRow(items.IndexOf(shown[i]), shown[i]));
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchFilter = TxtSearch.Text;
        // The placeholder hint shows only while the box is completely empty.
        TxtSearchHint.Visibility = string.IsNullOrEmpty(_searchFilter) ? Visibility.Visible : Visibility.Collapsed;
        RenderTracks();
    }

    private Border BuildTrackRow(int index, PlaylistItem item)
    {
        // Reference equality, so only the exact selected object is highlighted even if another row
        // holds the same file.
        var selected = ReferenceEquals(_selectedTrack, item);
        // Matching is by path, so every row with the playing file's path gets the "now playing"
        // look.
        var nowPlaying = _nowPlayingPath != null
            && string.Equals(item.FilePath, _nowPlayingPath, StringComparison.OrdinalIgnoreCase);
        var accent = (Brush)Application.Current.Resources["BrAccentLt"];
        var muted = (Brush)Application.Current.Resources["BrTextMuted"];

        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 7, 16, 7),
            Background = selected
                ? new SolidColorBrush(Color.FromArgb(60, 124, 58, 237))
                : Brushes.Transparent,
            Cursor = Cursors.Hand
        };

        var grid = new Grid();
        // Fixed widths for number (36), duration (60) and arrows (56); the title takes the rest
        // and is ellipsized when long.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

        // Sonando → un ▶ chiquito en violeta; si no, su número de pista, en gris.
        var indexLabel = new TextBlock
        {
            Text = nowPlaying ? "▶" : (index + 1).ToString(),
            FontSize = 12,
            Foreground = nowPlaying ? accent : muted,
            FontWeight = nowPlaying ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(indexLabel, 0);

        // La que está sonando ahora se pinta en violeta entero — fácil de distinguir de
        // las demás, que están en blanco.
        var title = new TextBlock
        {
            Text = item.Title,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = nowPlaying ? accent : Brushes.White,
            FontWeight = nowPlaying ? FontWeights.Bold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);

        var duration = new TextBlock
        {
            Text = item.DurationDisplay,
            FontSize = 12,
            TextAlignment = TextAlignment.Center,
            Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(duration, 2);

        var arrows = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var up = new Button
        {
            Content = "↑", FontSize = 10, Width = 22, Height = 22, Padding = new Thickness(0),
            Background = Brushes.Transparent, Foreground = muted, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, IsEnabled = index > 0
        };
        up.Click += (_, e) =>
        {
            e.Handled = true;
            // Swaps with the neighbour in the real list (index 2 moves to 1). The rows are then
            // rebuilt so every row gets fresh indexes in its handlers.
            PlaylistService.Instance.MoveItem(_selected!.Id, index, index - 1);
            RenderTracks();
        };
        var down = new Button
        {
            Content = "↓", FontSize = 10, Width = 22, Height = 22, Padding = new Thickness(0),
            Margin = new Thickness(2, 0, 0, 0),
            Background = Brushes.Transparent, Foreground = muted, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, IsEnabled = index < _selected!.Items.Count - 1
        };
        down.Click += (_, e) =>
        {
            e.Handled = true;
            PlaylistService.Instance.MoveItem(_selected!.Id, index, index + 1);
            RenderTracks();
        };
        arrows.Children.Add(up);
        arrows.Children.Add(down);
        Grid.SetColumn(arrows, 3);

        grid.Children.Add(indexLabel);
        grid.Children.Add(title);
        grid.Children.Add(duration);
        grid.Children.Add(arrows);
        row.Child = grid;

        // Any click selects the row and redraws; when the second click of a double click arrives,
        // the track is also played.
        row.MouseLeftButtonDown += (_, e) =>
        {
            _selectedTrack = item;
            RenderTracks();
            if (e.ClickCount == 2) PlayNow(item);
        };

        return row;
    }

    // Quita de la lista la pista seleccionada.
    private void BtnRemoveTrack_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || _selectedTrack is null) return;
        var index = _selected.Items.IndexOf(_selectedTrack);
        // IndexOf gives -1 when the remembered track is no longer in the active list, and then
        // nothing is removed.
        if (index < 0) return;
        PlaylistService.Instance.RemoveItem(_selected.Id, index);
        _selectedTrack = null;
        RenderTracks();
    }

    // Doble clic en la pista: la carga en el deck A y la arranca.
    private void PlayNow(PlaylistItem item)
    {
        // Always goes to deck A, whatever the auto-DJ or deck B are doing; the refresh then shows
        // the new file.
        RadioEngineService.Instance.LoadDeck("A", item.FilePath);
        RadioEngineService.Instance.DeckA.Play();
        RefreshTransportUI();
    }

    // ▶ Todo: enciende el DJ automático sobre la lista entera.
    private void BtnPlayList_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null || _selected.Items.Count == 0)
        {
            MessageBox.Show("Agregá canciones a la lista primero.", "Consola",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var engine = RadioEngineService.Instance;
        // Passes "A" when deck A is already playing, otherwise "B".
        var startDeck = engine.DeckA.IsPlaying ? "A" : "B";
        // The auto-DJ receives the list's full Items, not the filtered rows.
        engine.AutoDJ.Enable(_selected.Items, startDeck, 3);
        RefreshTransportUI();
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        var engine = RadioEngineService.Instance;
        // Deck A wins when both are playing; when neither plays, nothing is stopped.
        var deck = engine.DeckA.IsPlaying ? engine.DeckA : engine.DeckB.IsPlaying ? engine.DeckB : null;
        deck?.Stop(); // el AutoDJ detecta el corte y sigue con la próxima
    }

    private void BtnStopList_Click(object sender, RoutedEventArgs e)
    {
        // Disabling comes before the stops, so the decks going silent is not taken as a cue to
        // load the next track, as happens with skip.
        RadioEngineService.Instance.AutoDJ.Disable();
        RadioEngineService.Instance.DeckA.Stop();
        RadioEngineService.Instance.DeckB.Stop();
        RefreshTransportUI();
    }

    // ===================== Menú de carga (botón derecho sobre el área de pistas) =====

    private void TracksScroll_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = TracksScroll.ContextMenu;
        // The menu is rebuilt on every opening so the remove entry's enabled state matches the
        // current selection; it relies on the menu set in the constructor.
        menu!.Items.Clear();

        var addFiles = new MenuItem { Header = "📄 Agregar archivo(s)..." };
        // Reuses the button handlers, which ignore their sender and arguments.
        addFiles.Click += (_, _) => BtnAddFiles_Click(this, new RoutedEventArgs());
        menu.Items.Add(addFiles);

        var addFolder = new MenuItem { Header = "📁 Agregar carpeta..." };
        addFolder.Click += (_, _) => BtnAddFolder_Click(this, new RoutedEventArgs());
        menu.Items.Add(addFolder);

        menu.Items.Add(new Separator());

        var remove = new MenuItem { Header = "✕ Quitar pista seleccionada", IsEnabled = _selectedTrack != null };
        remove.Click += (_, _) => BtnRemoveTrack_Click(this, new RoutedEventArgs());
        menu.Items.Add(remove);
    }

    // Abre la ventana de pisadores.
    private void BtnPisadores_Click(object sender, RoutedEventArgs e)
    {
        // Modal; the owner keeps it centered over and in front of this window.
        new PisadoresDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // Abre la ventana de estadísticas.
    private void BtnEstadisticas_Click(object sender, RoutedEventArgs e)
    {
        new EstadisticasDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    // ===================== Transporte / estado =====================

    private void RefreshTransportUI()
    {
        var engine = RadioEngineService.Instance;
        // Deck A is preferred when both decks are playing.
        var deck = engine.DeckA.IsPlaying ? engine.DeckA : engine.DeckB.IsPlaying ? engine.DeckB : null;
        var playing = deck != null;

        // Shows the playing file's name without its extension; otherwise "Preparando…" while the
        // auto-DJ is on, else "En espera".
        TxtNowPlaying.Text = playing && deck!.FilePath != null
            ? Path.GetFileNameWithoutExtension(deck.FilePath)
            : engine.AutoDJ.IsEnabled ? "Preparando…" : "En espera";

        // Si la pista que está sonando cambió, repinta la lista para marcarla.
        var current = deck?.FilePath;
        // Rows are rebuilt only when the playing path actually changes (null to null counts as
        // equal), so the timer does not redraw the list every second.
        if (!string.Equals(current, _nowPlayingPath, StringComparison.OrdinalIgnoreCase))
        {
            _nowPlayingPath = current;
            RenderTracks();
        }
    }
}
