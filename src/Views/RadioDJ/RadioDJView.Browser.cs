using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using LibVLCSharp;
using LibVLCSharp.WPF;
using NAudio.Wave;
using TagLib;
using CommunityToolkit.Mvvm.Input;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.RadioDJ;

public partial class RadioDJView : UserControl
{
    private void BrowserSortHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string col) return;
        // Clicking the same header flips the direction. A new column always starts ascending.
        if (_browserSortCol == col) _browserSortAsc = !_browserSortAsc;
        else { _browserSortCol = col; _browserSortAsc = true; }
        RefreshBrowser();
    }

    /// <summary>Convierte un Song de la librería al modelo unificado de fila del browser.</summary>
    private static BrowserRow SongToRow(Song s) =>
        new(s.Title, s.Artist, s.FilePath, s.Bpm, s.Key, s.Duration, s.DateAdded, s.IsFavorite, true);

    private void RefreshBrowser()
    {
        // The lowercased query is compared against lowercased Title/Artist or playlist names, so
        // matching ignores case.
        string query = TxtBrowserSearch.Text.Trim().ToLower();

        // En la vista de lista de playlists, cada fila mide la PLAYLIST (no la pista) y un
        // click navega DENTRO de ella. Es un modo aparte: el header InPoint/OutPoint/Dur/Date
        // no aplica y cada row usa columnas distintas a las de pista.
        if (_browserSource == "LISTAS" && _browserPlaylistId == null)
        {
            BrowserRows.Children.Clear();
            var pls = PlaylistService.Instance.GetAll()
                .Where(p => string.IsNullOrEmpty(query) || p.Name.ToLower().Contains(query))
                .ToList();
            foreach (var pl in pls)
                BrowserRows.Children.Add(BuildBrowserPlaylistCard(pl));
            // Only exactly 1 uses the singular, so 0 shows "0 listas".
            TxtBrowserCount.Text = $"{pls.Count} lista{(pls.Count == 1 ? "" : "s")}";
            return;
        }

        // Origen → lista unificada de BrowserRow (modelo de Recordbox: el usuario puede tener
        // muchas playlists personalizadas; la biblioteca maneja historial/favoritos transversal).
        // Cada source produce su propia lista y el pipeline (filtro + sort + render) es único.
        List<BrowserRow> rows;
        switch (_browserSource)
        {
            case "LISTAS":
                // Chegamos aqui com _browserPlaylistId non-null (a vista-de-cards já retornou antes).
                var pl = PlaylistService.Instance.GetById(_browserPlaylistId!.Value);
                // If the playlist no longer exists, it shows empty, but the back row is still
                // added below.
                rows = pl is null
                    ? new List<BrowserRow>()
                    : pl.Items.Select(it => new BrowserRow(
                            Title: it.Title,
                            // Video no tiene artista — usamos un marcador que la UI puede ignorar.
                            Artist: it.IsVideo ? "Video" : it.Artist,
                            FilePath: it.FilePath,
                            Bpm: null,
                            Key: null,
                            Duration: it.Duration,
                            DateAdded: default,
                            IsFavorite: false,
                            ShowFavorite: false)).ToList();
                break;

            case "HISTORIAL":
                rows = PlaybackHistoryService.Instance.Entries
                    .Where(h => !string.IsNullOrEmpty(h.FilePath))
                    .Take(12)
                    .Select(h => new BrowserRow(
                        Title: h.Title,
                        Artist: h.Source,
                        FilePath: h.FilePath,
                        Bpm: null,
                        Key: null,
                        Duration: ParseDuration(h.Duration),
                        DateAdded: default,
                        IsFavorite: false,
                        ShowFavorite: false))
                    .ToList();
                break;

            case "FAVORITOS":
                rows = _libraryDb.GetFavoriteSongs().Select(SongToRow).ToList();
                break;

            default: // MUSICA
                rows = _libraryDb.GetAllSongs().Select(SongToRow).ToList();
                break;
        }

        // Filtro por búsqueda.
        if (!string.IsNullOrEmpty(query))
            rows = rows.Where(r => r.Title.ToLower().Contains(query) || r.Artist.ToLower().Contains(query)).ToList();

        // Ordenamiento.
        rows = SortBrowserRows(rows);

        BrowserRows.Children.Clear();

        // Si venimos de "LISTAS" con una playlist seleccionada, agregamos un
        // botón sticky "← Volver" al tope para regresar a la vista de playlists
        // sin desactivar la búsqueda.
        if (_browserSource == "LISTAS")
            BrowserRows.Children.Add(BuildBackToListsRow());

        // Render.
        int num = 1;
        // Numbering starts at 1 for tracks, regardless of the back row above them.
        foreach (var r in rows)
            BrowserRows.Children.Add(BuildBrowserRow(num++, r));

        TxtBrowserCount.Text = $"{rows.Count} pista{(rows.Count == 1 ? "" : "s")}";
    }

    private List<BrowserRow> SortBrowserRows(List<BrowserRow> rows)
    {
        // With no sort column, the source order is kept and _browserSortAsc has no effect.
        if (string.IsNullOrEmpty(_browserSortCol)) return rows;
        IOrderedEnumerable<BrowserRow> ordered = _browserSortCol switch
        {
            "TITULO"   => rows.OrderBy(r => r.Title, StringComparer.OrdinalIgnoreCase),
            "BPM"      => rows.OrderBy(r => r.Bpm ?? double.MaxValue),
            "DURACION" => rows.OrderBy(r => r.Duration),
            "FECHA"    => rows.OrderBy(r => r.DateAdded),
            _          => rows.OrderBy(_ => 0)
        };
        var list = ordered.ToList();
        // Descending order reverses the ascending result, so ties also come out reversed and rows
        // with no BPM (sorted as double.MaxValue) come out first instead of last.
        if (!_browserSortAsc) list.Reverse();
        return list;
    }

    private static TimeSpan ParseDuration(string mmss)
    {
        // Historial guarda "m:ss" o "h:mm:ss". Convertimos a TimeSpan para el
        // mismo formateador del resto del browser.
        var parts = mmss.Split(':');
        try
        {
            // Three parts are h:mm:ss and anything else is read as m:ss. For example, "3:07" gives
            // 3 min 7 s and "1:02:03" gives 1 h 2 min 3 s. Minutes over 59 roll over, so "75:00"
            // gives 1:15:00. A single part like "45" throws on parts[1] and ends up as Zero.
            return parts.Length == 3
                ? new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]))
                : new TimeSpan(0, int.Parse(parts[0]), int.Parse(parts[1]));
        }
        catch { return TimeSpan.Zero; }
    }

    private Border BuildBackToListsRow()
    {
        // Card sticky al tope que regresa a la vista-de-listas (desde el detalle de
        // playlist). Click limpia el playlist seleccionado y redibuja.
        var row = new Border
        {
            Padding     = new Thickness(8, 6, 8, 8),
            Cursor      = Cursors.Hand,
        };
        row.Child = new TextBlock
        {
            Text       = "← Volver a Listas",
            FontSize   = 11,
            FontWeight = FontWeights.Bold,
            Foreground = GetBrush("BrAccentLt"),
        };
        row.MouseLeftButtonDown += (_, _) =>
        {
            // Clearing the id makes RefreshBrowser take the card-list branch again.
            _browserPlaylistId = null;
            RefreshBrowser();
        };
        return row;
    }

    /// <summary>Card de una playlist en la vista-de-listas (columna estrecha del browser,
    /// así que apilado nombre + conteo). Click = navega dentro de la playlist.</summary>
    private Border BuildBrowserPlaylistCard(Playlist pl)
    {
        // A Transparent background makes the whole padded card receive clicks, not just the text.
        var row = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = pl.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Foreground = GetBrush("BrText")
        });
        stack.Children.Add(new TextBlock
        {
            Text = pl.CountLabel,
            FontSize = 10,
            Foreground = GetBrush("BrTextMuted")
        });
        row.Child = stack;
        // The click stores only the id, and the playlist is looked up again on each refresh.
        var id = pl.Id;
        row.MouseLeftButtonDown += (_, _) => { _browserPlaylistId = id; RefreshBrowser(); };
        return row;
    }

    private Border BuildBrowserRow(int num, BrowserRow r)
    {
        var row = new Border
        {
            Padding = new Thickness(6, 5, 6, 5),
            Cursor  = Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
        };

        var grid = new Grid();
        // Widths under 2 become star sizes, so only column 1 (title/artist) stretches. The other
        // columns are fixed and add up to 348 px, and the title gets whatever is left.
        double[] cols = [28, 1, 45, 45, 60, 70, 28, 36, 36]; // ♥ + → A + → B
        foreach (var w in cols)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w < 2 ? new GridLength(w, GridUnitType.Star) : new GridLength(w),
            });

        void cell(int col, UIElement child)
        {
            Grid.SetColumn(child, col);
            grid.Children.Add(child);
        }

        cell(0, MakeCell(num.ToString(), TextAlignment.Left));

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = r.Title,
            FontWeight = FontWeights.SemiBold, FontSize = 11,
            Foreground = GetBrush("BrText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = r.Artist,
            FontSize = 10, Foreground = GetBrush("BrTextMuted"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        cell(1, titleStack);

        // BPM is shown rounded to an integer, so 127.6 shows "128".
        cell(2, MakeCell(r.Bpm.HasValue ? ((int)Math.Round(r.Bpm.Value)).ToString() : "—", TextAlignment.Left));
        cell(3, MakeCell(string.IsNullOrWhiteSpace(r.Key) ? "—" : r.Key, TextAlignment.Left));
        cell(4, MakeCell(FormatTime(r.Duration), TextAlignment.Right));
        // A default date shows as a dash. With FECHA ascending, those rows sort first.
        cell(5, MakeCell(r.DateAdded != default ? r.DateAdded.ToString("dd/MM/yy") : "—", TextAlignment.Left));

        // ── Botón de Favorito (corazón) ───────────────────────────────────
        // Solo en rows que representan pistas reales de la librería (ShowFavorite=true).
        // Playlists e Historial NO muestran el corazón.
        if (r.ShowFavorite)
        {
            var favBtn = new Button
            {
                Content = r.IsFavorite ? "★" : "☆",
                FontSize = 12,
                Width = 24, Height = 24,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = r.IsFavorite
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11))
                    : GetBrush("BrTextMuted"),
                ToolTip = r.IsFavorite ? "Quitar de favoritos" : "Agregar a favoritos",
            };
            string capturedPath = r.FilePath;
            favBtn.Click += (_, _) =>
            {
                // A full refresh rereads the favorite state. In FAVORITOS, a song that is
                // un-favorited disappears from the list.
                _libraryDb.ToggleFavorite(capturedPath);
                RefreshBrowser();
            };
            // When ShowFavorite is false, column 6 stays empty so the deck buttons still line up
            // across row types.
            cell(6, favBtn);
        }

        cell(7, MakeBrowserDeckBtn("A", 0x7C3AED,   r.FilePath)); // A (Violeta)
        cell(8, MakeBrowserDeckBtn("B", 0xF97316,   r.FilePath)); // B (Naranja)

        row.Child = grid;

        // ── Doble-click → cargar al player activo ──
        row.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click loads into whichever deck is active at click time. Rows without a
            // path do nothing.
            if (e.ClickCount == 2 && !string.IsNullOrEmpty(r.FilePath))
                AppState.RequestDeckLoad(AppState.ActiveDeck, r.FilePath);
        };

        // ── Drag & Drop hacia un Deck o ScratchPad ────────────────────────────
        // Si arrastramos más de ~5px, arranca un data-drag con la ruta del archivo.
        Point dragStart = default;
        bool dragging = false;
        // Preview events tunnel, so the start point is also recorded when the press lands on a
        // child button.
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Positions are taken relative to the window root, so the press point and later move
            // points share the same origin.
            dragStart   = e.GetPosition(null);
            dragging    = false;
        };
        row.PreviewMouseMove += (_, e) =>
        {
            // The flag stops a second drag from starting during the same press. Only the next
            // PreviewMouseLeftButtonDown resets it.
            if (dragging) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            var cur    = e.GetPosition(null);
            var delta  = cur - dragStart;
            // The drag starts once the pointer moves 5 px or more on either axis. A move of (4, 4)
            // stays a click.
            if (System.Math.Abs(delta.X) < 5 && System.Math.Abs(delta.Y) < 5) return;
            if (string.IsNullOrEmpty(r.FilePath)) return;

            dragging = true;
            var data = new DataObject();
            // This format key must match the one ScratchPad_Drop reads, or drops from the browser
            // are ignored.
            data.SetData("StreamBossFilePath", r.FilePath);
            DragDrop.DoDragDrop(row, data, DragDropEffects.Copy);
        };

        return row;
    }

    private static Button MakeBrowserDeckBtn(string deck, uint rgb, string filePath)
    {
        var btn = new Button
        {
            Content         = $"→ {deck}",
            FontSize        = 9,
            Padding         = new Thickness(4, 2, 4, 2),
            Background      = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                60,
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >>  8) & 0xFF),
                (byte)( rgb        & 0xFF))),
            Foreground      = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
        };
        btn.Click += (_, _) => AppState.RequestDeckLoad(deck, filePath);
        return btn;
    }

    // Zona de drop del browser (importa archivos de audio a la librería)
    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
        DropZone.Background = ok
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 124, 58, 237))
            : GetBrush("BrCard");
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        DropZone.Background = GetBrush("BrCard");
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        DropZone.Background = GetBrush("BrCard");
        // Anything that is not a file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        int added = 0;
        foreach (var path in paths)
        {
            // The extension is lowercased before the lookup. Folders and files with no extension
            // give "" and are skipped.
            var ext = System.IO.Path.GetExtension(path).ToLower();
            if (!BrowserAudioExts.Contains(ext)) continue;
            try
            {
                var song = MediaScannerService.ExtractAudioMetadata(path);
                _libraryDb.UpsertSong(song);
                added++;
            }
            catch { /* skip corrupt or unreadable file */ }
        }
        // Si el source activo es MUSICA, refrescamos para mostrar las nuevas pistas.
        if (added > 0 && _browserSource == "MUSICA")
            RefreshBrowser();
    }

    // ScratchPads cargan la ruta arrastrada en su deck
    private void ScratchPad_Drop(object sender, DragEventArgs e)
    {
        // The target deck name comes from the element's Tag, which must be a string.
        if (sender is not FrameworkElement fe || fe.Tag is not string deck) return;

        // Ruta interna de nuestro browser (drag desde la tabla)
        string? path = e.Data.GetData("StreamBossFilePath") as string;
        // Drops without the internal path format, such as files from the shell, are ignored here.
        if (string.IsNullOrEmpty(path)) return;

        AppState.RequestDeckLoad(deck, path);
    }
}
