/*
 * Shows song requests from a remote platform and lets the operator act on each one. Connection
 * settings come from the app settings and go to the shared PlatformSyncService singleton. Whenever
 * that service raises Updated, the view rebuilds its status lines and request cards. Card buttons
 * either send a mark back to the service or look up a matching song in the local library. A found
 * song is loaded into a deck or appended to the AutoDJ queue.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Requests;

public partial class RequestsView : UserControl
{
    /// <summary>
    /// Read only by FindLocal, which loads the whole song list on each lookup.
    /// </summary>
    private readonly DatabaseService _db = new("");

    public RequestsView()
    {
        InitializeComponent();

        var s = AppSettingsService.Instance.Current;
        // A blank saved base falls back to a built-in default, so the form never starts empty. The
        // key and token are copied as stored.
        TxtApiBase.Text = string.IsNullOrWhiteSpace(s.PlatformApiBase) ? "https://stream.radioplatform.example" : s.PlatformApiBase;
        TxtStreamKey.Text = s.PlatformStreamKey;
        PwdApiToken.Password = s.PlatformApiToken;

        // Si no hay nada configurado, mostramos el formulario de entrada
        if (!PlatformSyncService.Instance.IsConfigured)
            PanelConfig.Visibility = Visibility.Visible;

        // Subscribed in the constructor and removed on Unloaded, so a view that is unloaded stops
        // refreshing.
        PlatformSyncService.Instance.Updated += OnSyncUpdated;
        // Sync starts on load only when settings are already complete. Refresh runs either way, so
        // the lists and labels show current service state at once.
        Loaded += (_, _) =>
        {
            if (PlatformSyncService.Instance.IsConfigured)
                PlatformSyncService.Instance.Start();
            Refresh();
        };
        Unloaded += (_, _) => PlatformSyncService.Instance.Updated -= OnSyncUpdated;
    }

    /// <summary>
    /// Refresh touches controls, so it is queued on this view's dispatcher whatever thread raises
    /// Updated.
    /// </summary>
    private void OnSyncUpdated() => Dispatcher.InvokeAsync(Refresh);

    private void BtnConfig_Click(object sender, RoutedEventArgs e) =>
        PanelConfig.Visibility = PanelConfig.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Settings are trimmed and saved before Configure, so the persisted values match what the
    /// service receives.
    /// </summary>
    private void BtnSaveConnect_Click(object sender, RoutedEventArgs e)
    {
        var s = AppSettingsService.Instance.Current;
        s.PlatformApiBase = TxtApiBase.Text.Trim();
        s.PlatformStreamKey = TxtStreamKey.Text.Trim();
        s.PlatformApiToken = PwdApiToken.Password.Trim();
        AppSettingsService.Instance.Save(s);

        PlatformSyncService.Instance.Configure(s.PlatformApiBase, s.PlatformStreamKey, s.PlatformApiToken);
        if (PlatformSyncService.Instance.IsConfigured)
        {
            PlatformSyncService.Instance.Start();
            // The yellow text is provisional. The next Refresh replaces it with green "Conectado."
            // or the service's LastError in red.
            TxtConnStatus.Text = "Conectando…";
            TxtConnStatus.Foreground = (Brush)FindResource("BrYellow");
        }
        else
        {
            TxtConnStatus.Text = "Completa el servidor, la clave de la emisora y tu API Key.";
            TxtConnStatus.Foreground = (Brush)FindResource("BrRed");
        }
    }

    // ── Refresco ──────────────────────────────────────────────────────

    private void Refresh()
    {
        var sync = PlatformSyncService.Instance;
        var cfg = sync.IsConfigured;

        // The live badge needs both a configured service and an empty LastError. Any error hides
        // it.
        BadgeLive.Visibility = cfg && string.IsNullOrEmpty(sync.LastError) ? Visibility.Visible : Visibility.Collapsed;

        if (cfg)
        {
            if (!string.IsNullOrEmpty(sync.LastError))
            {
                TxtConnStatus.Text = sync.LastError;
                TxtConnStatus.Foreground = (Brush)FindResource("BrRed");
            }
            else
            {
                TxtConnStatus.Text = "Conectado.";
                TxtConnStatus.Foreground = (Brush)FindResource("BrGreen");
                // Only updated on the success path, so after an error it keeps the last count
                // shown.
                TxtLiveInfo.Text = $"{sync.Requests.Count} petición(es)";
            }
        }

        // A blank title gives "En vivo" when online, otherwise "—". A title and artist such as
        // "Hello" and "Adele" give "Hello — Adele".
        TxtNowPlaying.Text = string.IsNullOrWhiteSpace(sync.NowPlayingTitle)
            ? (sync.IsOnline ? "En vivo" : "—")
            : (string.IsNullOrWhiteSpace(sync.NowPlayingArtist)
                ? sync.NowPlayingTitle
                : $"{sync.NowPlayingTitle} — {sync.NowPlayingArtist}");
        // Pluralised only for exactly one: 1 gives "1 oyente", while 0 and 2 give "0 oyentes" and
        // "2 oyentes".
        TxtListeners.Text = $"{sync.Listeners} oyente{(sync.Listeners == 1 ? "" : "s")}";

        PanelRequests.Children.Clear();
        var list = sync.Requests;
        TxtEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var r in list)
            PanelRequests.Children.Add(BuildRow(r));
    }

    /// <summary>
    /// Each card has a star-width left column for the text, which trims with an ellipsis, and an
    /// auto-width right column for the buttons.
    /// </summary>
    private Border BuildRow(SongRequest r)
    {
        var card = new Border
        {
            Background = (Brush)FindResource("BrCard"),
            BorderBrush = (Brush)FindResource("BrBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = r.Display,
            Foreground = (Brush)FindResource("BrText"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        left.Children.Add(new TextBlock
        {
            Text = "Pedida " + r.AgoText + (string.IsNullOrWhiteSpace(r.Ip) ? "" : "  ·  " + r.Ip),
            Foreground = (Brush)FindResource("BrTextMuted"),
            FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(MakeBtn("▶ A", "BtnGhost", (_, _) => LoadToDeck(r, "A")));
        right.Children.Add(MakeBtn("▶ B", "BtnGhost", (_, _) => LoadToDeck(r, "B")));
        right.Children.Add(MakeBtn("+ AutoDJ", "BtnGhost", (_, _) => AddToAutoDj(r)));
        // The check and cross buttons call MarkAsync with true and false for the same request Id.
        right.Children.Add(MakeBtn("✓", "BtnPrimary", async (_, _) => await PlatformSyncService.Instance.MarkAsync(r.Id, true)));
        right.Children.Add(MakeBtn("✕", "BtnGhost", async (_, _) => await PlatformSyncService.Instance.MarkAsync(r.Id, false)));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// FindResource throws if styleKey is not a defined resource, so only keys present in the
    /// resources can be passed.
    /// </summary>
    private Button MakeBtn(string content, string styleKey, RoutedEventHandler onClick)
    {
        var b = new Button
        {
            Content = content,
            Style = (Style)FindResource(styleKey),
            Padding = new Thickness(11, 6, 11, 6),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.Click += onClick;
        return b;
    }

    // ── Acciones sobre la pista local ─────────────────────────────────

    /// <summary>Busca en la biblioteca local una canción que coincida con la petición.</summary>
    private Song? FindLocal(SongRequest r)
    {
        // The list is materialised once so the three fallback searches below share a single read
        // of the library.
        var all = _db.GetAllSongs().ToList();
        // Matches are tried from most to least strict. First title and artist, then title alone,
        // then a library title containing the requested one. For example, a request "Hello"
        // matches "Hello (Live)" only at the third step.
        return all.FirstOrDefault(s => Eq(s.Title, r.Title) && Eq(s.Artist, r.Artist))
            ?? all.FirstOrDefault(s => Eq(s.Title, r.Title))
            ?? all.FirstOrDefault(s => !string.IsNullOrWhiteSpace(r.Title) &&
                s.Title.Contains(r.Title!, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Comparison is trimmed and ignores case, so "hello " equals "Hello". A blank first argument
    /// never matches, so library songs without a title are skipped at both equality steps.
    /// </summary>
    private static bool Eq(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Carga la pista pedida en un deck y lleva al estudio.</summary>
    private void LoadToDeck(SongRequest r, string deck)
    {
        var local = FindLocal(r);
        if (local == null) { NotInLibrary(r); return; }
        // The deck load is requested before navigation, so the studio view is reached with the
        // load already asked for.
        AppState.RequestDeckLoad(deck, local.FilePath);
        AppState.RequestNavigation("Estudio");
    }

    private void AddToAutoDj(SongRequest r)
    {
        var local = FindLocal(r);
        if (local == null) { NotInLibrary(r); return; }
        // Append takes a sequence. The single item copies the path, title, artist and duration
        // from the local library song, not from the request.
        RadioEngineService.Instance.AutoDJ.Append(new[]
        {
            new PlaylistItem
            {
                FilePath = local.FilePath,
                Title = local.Title,
                Artist = local.Artist,
                Duration = local.Duration,
            }
        });
        MessageBox.Show($"Agregada a la cola del AutoDJ:\n{local.Title} — {local.Artist}",
            "Petición encolada", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Shown when none of the three lookups in FindLocal match. The request is left untouched in
    /// the list.
    /// </summary>
    private void NotInLibrary(SongRequest r) =>
        MessageBox.Show($"«{r.Display}» no está en tu biblioteca local.\n\nBúscala y agrégala desde Biblioteca, o cárgala manualmente en un deck. La petición queda en la lista para que la marques cuando la pongas.",
            "No está en tu biblioteca", MessageBoxButton.OK, MessageBoxImage.Warning);
}
