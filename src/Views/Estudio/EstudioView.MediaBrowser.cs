/*
 * Builds and refreshes the studio's media browser list in code. Source buttons, the search box,
 * sort headers, playlist cards and favorite stars update the shared `_mediaBrowser*` fields and
 * then call RefreshMediaBrowser. That method reads the library, a playlist, playback history or
 * favorites, filters by the search text, sorts, rebuilds the row elements, and stores the shown
 * file paths in `_mediaBrowserOrderedPaths` for deck stepping. Rows load into a deck on click or
 * through their deck buttons, and can be dragged out as a file-path array. Files dropped on the
 * drop zone are scanned and upserted into the library.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Utils;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView
{
    /// <summary>
    /// Changing source clears the playlist drill-down and the sort column, so LISTAS opens on its
    /// overview and rows keep their source order.
    /// </summary>
    private void MediaBrowserSource_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string source) return;
        _mediaBrowserSource     = source;
        _mediaBrowserPlaylistId = null;
        _mediaBrowserSortCol    = "";
        HighlightMediaBrowserSource(btn);
        RefreshMediaBrowser();
    }

    private void HighlightMediaBrowserSource(Button active)
    {
        // Only these four buttons are restyled: the clicked one gets a fixed blue accent and bold,
        // the rest are muted and normal weight.
        var accent = new SolidColorBrush(Color.FromRgb(59, 130, 246));
        var muted  = GetBrush("BrTextMuted");
        foreach (var b in new[] { BtnMediaBrowserMusica, BtnMediaBrowserListas,
                                  BtnMediaBrowserHistorial, BtnMediaBrowserFavoritos })
        {
            b.Foreground = b == active ? accent : muted;
            b.FontWeight = b == active ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void TxtMediaBrowserSearch_TextChanged(object sender, TextChangedEventArgs e) =>
        RefreshMediaBrowser();

    /// <summary>
    /// Clicking the current sort column flips direction, while a new column starts ascending. For
    /// example, TITULO, TITULO, then BPM gives title ascending, title descending, then BPM
    /// ascending.
    /// </summary>
    private void MediaBrowserSortHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string col) return;
        if (_mediaBrowserSortCol == col) _mediaBrowserSortAsc = !_mediaBrowserSortAsc;
        else { _mediaBrowserSortCol = col; _mediaBrowserSortAsc = true; }
        RefreshMediaBrowser();
    }

    private static MediaBrowserRow SongToMediaBrowserRow(Song s) =>
        new(s.Title, s.Artist, s.FilePath, s.Bpm, s.Key, s.Duration, s.DateAdded, s.IsFavorite, true);

    private void RefreshMediaBrowser()
    {
        // Returns early while MediaBrowserRows is null, so handlers that fire before the controls
        // exist do nothing. The query is trimmed and lowercased for matching.
        if (MediaBrowserRows is null) return;
        var query = TxtMediaBrowserSearch.Text.Trim().ToLower();

        List<MediaBrowserRow> rows;
        // On LISTAS with no playlist picked, the list shows playlist cards filtered by name
        // instead of tracks. It also empties the ordered paths, so LoadNextFromMediaBrowser has
        // nothing to step through.
        if (_mediaBrowserSource == "LISTAS" && _mediaBrowserPlaylistId is null)
        {
            MediaBrowserRows.Children.Clear();
            var lists = StreamBoss.Services.PlaylistService.Instance.GetAll()
                .Where(p => string.IsNullOrEmpty(query) || p.Name.ToLower().Contains(query))
                .ToList();
            foreach (var pl in lists) MediaBrowserRows.Children.Add(BuildMediaBrowserPlaylistCard(pl));
            TxtMediaBrowserCount.Text = $"{lists.Count} lista{(lists.Count == 1 ? "" : "s")}";
            _mediaBrowserOrderedPaths = [];
            return;
        }

        switch (_mediaBrowserSource)
        {
            // Playlist items show "Video" as artist for videos, and leave BPM, key, date and the
            // favorite star empty.
            case "LISTAS":
                var pl = StreamBoss.Services.PlaylistService.Instance.GetById(_mediaBrowserPlaylistId!.Value);
                rows = pl is null ? [] : pl.Items.Select(it => new MediaBrowserRow(
                    it.Title, it.IsVideo ? "Video" : it.Artist, it.FilePath, null, null,
                    it.Duration, default, false, false)).ToList();
                break;
            case "HISTORIAL":
                // Entries without a file path are dropped before the cap, so up to 12 playable
                // history rows appear. Each entry's duration text is parsed by ParseMediaDuration.
                rows = StreamBoss.Services.PlaybackHistoryService.Instance.Entries
                    .Where(h => !string.IsNullOrEmpty(h.FilePath))
                    .Take(12)
                    .Select(h => new MediaBrowserRow(
                        h.Title, h.Source, h.FilePath, null, null,
                        ParseMediaDuration(h.Duration), default, false, false))
                    .ToList();
                break;
            case "FAVORITOS":
                rows = _libraryDb.GetFavoriteSongs().Select(SongToMediaBrowserRow).ToList();
                break;
            default:
                rows = _libraryDb.GetAllSongs().Select(SongToMediaBrowserRow).ToList();
                break;
        }

        // Both sides are lowercased, so the search matches title or artist case-insensitively. It
        // runs after the source query and before sorting.
        if (!string.IsNullOrEmpty(query))
            rows = rows.Where(r => r.Title.ToLower().Contains(query) ||
                                   r.Artist.ToLower().Contains(query)).ToList();

        rows = SortMediaBrowserRows(rows);

        MediaBrowserRows.Children.Clear();
        // The back row only appears inside a playlist, because the overview case returned earlier.
        if (_mediaBrowserSource == "LISTAS")
            MediaBrowserRows.Children.Add(BuildBackToMediaListsRow());
        int n = 1;
        foreach (var r in rows) MediaBrowserRows.Children.Add(BuildMediaBrowserRow(n++, r));
        TxtMediaBrowserCount.Text = $"{rows.Count} pista{(rows.Count == 1 ? "" : "s")}";
        // The stored order is exactly what is displayed, filter and sort included, and it is what
        // LoadNextFromMediaBrowser walks.
        _mediaBrowserOrderedPaths = rows.Select(r => r.FilePath).ToList();
    }

    /// <summary>
    /// Sorts ascending by the chosen key. Rows with no BPM use double.MaxValue, so they come last
    /// ascending and first descending. Descending reverses the ascending list, so rows with equal
    /// keys also swap order. An unknown column uses a constant key, so OrderBy, being stable, keeps
    /// source order.
    /// </summary>
    private List<MediaBrowserRow> SortMediaBrowserRows(List<MediaBrowserRow> rows)
    {
        if (string.IsNullOrEmpty(_mediaBrowserSortCol)) return rows;
        IOrderedEnumerable<MediaBrowserRow> ordered = _mediaBrowserSortCol switch
        {
            "TITULO" => rows.OrderBy(r => r.Title, StringComparer.OrdinalIgnoreCase),
            "BPM" => rows.OrderBy(r => r.Bpm ?? double.MaxValue),
            "DURACION" => rows.OrderBy(r => r.Duration),
            "FECHA" => rows.OrderBy(r => r.DateAdded),
            _ => rows.OrderBy(r => 0)
        };
        var list = ordered.ToList();
        if (!_mediaBrowserSortAsc) list.Reverse();
        return list;
    }

    /// <summary>
    /// Reads "m:ss" or "h:mm:ss": "3:45" gives 3 min 45 s, and "1:02:03" gives 1 h 2 min 3 s. A
    /// non-numeric part, or text with no ':' (which leaves parts[1] missing), falls into the catch
    /// and yields TimeSpan.Zero.
    /// </summary>
    private static TimeSpan ParseMediaDuration(string mmss)
    {
        var parts = mmss.Split(':');
        try
        {
            return parts.Length == 3
                ? new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]))
                : new TimeSpan(0, int.Parse(parts[0]), int.Parse(parts[1]));
        }
        catch { return TimeSpan.Zero; }
    }

    private Border BuildBackToMediaListsRow()
    {
        var border = new Border
        {
            Padding = new Thickness(8, 6, 8, 8),
            Cursor = Cursors.Hand
        };
        border.Child = new TextBlock
        {
            Text = "← Volver a Listas",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = GetBrush("BrAccentLt")
        };
        // Clearing the selected id returns the list to the playlist overview.
        border.MouseLeftButtonDown += (_, _) =>
        {
            _mediaBrowserPlaylistId = null;
            RefreshMediaBrowser();
        };
        return border;
    }

    private Border BuildMediaBrowserPlaylistCard(Playlist pl)
    {
        var border = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = pl.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = GetBrush("BrText")
        });
        sp.Children.Add(new TextBlock
        {
            Text = pl.CountLabel,
            FontSize = 10,
            Foreground = GetBrush("BrTextMuted")
        });
        border.Child = sp;
        var id = pl.Id;
        // Clicking a card drills into that playlist; the refresh shows its items under a back row.
        border.MouseLeftButtonDown += (_, _) =>
        {
            _mediaBrowserPlaylistId = id;
            RefreshMediaBrowser();
        };
        return border;
    }

    private Border BuildMediaBrowserRow(int num, MediaBrowserRow r)
    {
        var row = new Border
        {
            Padding = new Thickness(6, 5, 6, 5),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        var grid = new Grid();
        // Widths under 2 become star sizes (only the title column, 1*), the rest are fixed pixels.
        // The array index matches the AddToColumn numbers 0–8 used below.
        foreach (double width in new[] { 28, 1, 45, 45, 60, 70, 28, 40, 40 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width < 2 ? new GridLength(width, GridUnitType.Star) : new GridLength(width)
            });
        AddToColumn(0, WpfLabel(num.ToString(), TextAlignment.Left));

        var titleSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleSp.Children.Add(new TextBlock
        {
            Text = r.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            Foreground = GetBrush("BrText"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        titleSp.Children.Add(new TextBlock
        {
            Text = r.Artist,
            FontSize = 10,
            Foreground = GetBrush("BrTextMuted"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        AddToColumn(1, titleSp);

        // BPM is rounded for display, so 127.6 shows as 128. A missing BPM, key or date shows an
        // em dash.
        string bpmText = "—";
        if (r.Bpm.HasValue)
        {
            int bpm = (int)Math.Round(r.Bpm.Value);
            bpmText = bpm.ToString();
        }
        AddToColumn(2, WpfLabel(bpmText, TextAlignment.Left));
        AddToColumn(3, WpfLabel(string.IsNullOrWhiteSpace(r.Key) ? "—" : r.Key, TextAlignment.Left));
        AddToColumn(4, WpfLabel(FormatTime(r.Duration), TextAlignment.Right));
        AddToColumn(5, WpfLabel(r.DateAdded != default ? r.DateAdded.ToString("dd/MM/yy") : "—", TextAlignment.Left));
        // The star appears only for library songs. Toggling writes through `_libraryDb` and
        // rebuilds the whole list, so the star and the favorites view both update.
        if (r.ShowFavorite)
        {
            var fav = new Button
            {
                Content = r.IsFavorite ? "★" : "☆",
                FontSize = 12,
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = r.IsFavorite
                    ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
                    : GetBrush("BrTextMuted"),
                ToolTip = r.IsFavorite ? "Quitar de favoritos" : "Agregar a favoritos"
            };
            var capturedPath = r.FilePath;
            fav.Click += (_, _) =>
            {
                _libraryDb.ToggleFavorite(capturedPath);
                RefreshMediaBrowser();
            };
            AddToColumn(6, fav);
        }
        AddToColumn(7, MakeMediaBrowserDeckBtn("A", 0x7C3AEDu, r.FilePath));
        AddToColumn(8, MakeMediaBrowserDeckBtn("B", 0xF97316u, r.FilePath));
        row.Child = grid;

        // A plain click hands the row to MediaBrowserRowPlay to load into a deck.
        row.MouseLeftButtonDown += (_, _) => MediaBrowserRowPlay(r);

        // Per-row drag state lives in these closure variables; the preview press records where the
        // drag began.
        Point dragStart = default;
        bool dragging = false;
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            dragStart = e.GetPosition(row);
            dragging = false;
        };
        row.PreviewMouseMove += (_, e) =>
        {
            // A drag starts only with the left button held and once the pointer passes the system
            // minimum drag distance on either axis. The `dragging` flag stops a second drag from
            // starting while DoDragDrop is still running. The payload is a one-element path array
            // under DragDropHelper.ObjectFormat, offered as Copy.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var current = e.GetPosition(row);
            if (Math.Abs(current.X - dragStart.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - dragStart.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
                return;
            if (dragging) return;

            dragging = true;
            var data = new DataObject(StreamBoss.Utils.DragDropHelper.ObjectFormat, new[] { r.FilePath });
            DragDrop.DoDragDrop(row, data, DragDropEffects.Copy);
            dragging = false;
        };

        return row;

        void AddToColumn(int column, UIElement element)
        {
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        static TextBlock WpfLabel(string text, TextAlignment alignment) => new()
        {
            Text = text,
            FontSize = 11,
            Foreground = GetBrush("BrTextMuted"),
            TextAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    // Clic en una fila: la pista entra al deck libre (el que no está sonando), sin cortar lo que sale al aire.
    private void MediaBrowserRowPlay(MediaBrowserRow row)
    {
        // The target deck depends only on deck A: if A is playing the track goes to B, otherwise
        // to A.
        if (string.IsNullOrEmpty(row.FilePath)) return;
        RadioEngineService.Instance.LoadDeck(_deckA.IsPlaying ? "B" : "A", row.FilePath);
    }

    /// <summary>
    /// Unpacks the 0xRRGGBB value into bytes at alpha 60, so 0x123456 gives R 0x12, G 0x34, B 0x56.
    /// The click goes through AppState.RequestDeckLoad rather than calling the engine directly.
    /// </summary>
    private static Button MakeMediaBrowserDeckBtn(string deck, uint rgb, string filePath)
    {
        var btn = new Button
        {
            Content = "→ " + deck,
            FontSize = 9,
            Padding = new Thickness(4, 2, 4, 2),
            Background = new SolidColorBrush(Color.FromArgb(60,
                (byte)(rgb >> 16), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF))),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
        };
        btn.Click += (_, _) => StreamBoss.Services.AppState.RequestDeckLoad(deck, filePath);
        return btn;
    }

    /// <summary>
    /// Only OS file drops are accepted and highlighted. The rows' own drag payload uses a different
    /// format, so it gets no effect here.
    /// </summary>
    private void MediaDropZone_DragEnter(object sender, DragEventArgs e)
    {
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
        MediaDropZone.Background = ok
            ? new SolidColorBrush(Color.FromArgb(60, 59, 130, 246))
            : GetBrush("BrCardHover");
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void MediaDropZone_DragLeave(object sender, DragEventArgs e) =>
        MediaDropZone.Background = GetBrush("BrCardHover");

    /// <summary>
    /// Each dropped file whose lowercased extension is in MediaBrowserAudioExts is scanned and
    /// upserted, and a failure on one file is swallowed so the rest continue. The list refreshes
    /// only if something was added while the music source is shown.
    /// </summary>
    private void MediaDropZone_Drop(object sender, DragEventArgs e)
    {
        MediaDropZone.Background = GetBrush("BrCardHover");
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        int added = 0;
        foreach (var file in files)
        {
            var ext = System.IO.Path.GetExtension(file).ToLower();
            if (!MediaBrowserAudioExts.Contains(ext)) continue;
            try
            {
                var song = Services.MediaScannerService.ExtractAudioMetadata(file);
                _libraryDb.UpsertSong(song);
                added++;
            }
            catch { }
        }
        if (added > 0 && _mediaBrowserSource == "MUSICA")
            RefreshMediaBrowser();
    }

    private void OnMediaBrowserHistoryEntryAdded(Services.PlaybackHistoryService.HistoryEntry e)
    {
        // The refresh is queued on the view's Dispatcher, so it runs on the UI thread whatever
        // thread raised the event, and only while history is the shown source.
        Dispatcher.InvokeAsync(() =>
        {
            if (_mediaBrowserSource == "HISTORIAL")
                RefreshMediaBrowser();
        });
    }
}
