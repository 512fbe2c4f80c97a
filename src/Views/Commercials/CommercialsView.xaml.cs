/*
 * Shows the commercial spot library, the spot now playing and the next scheduler blocks, all read
 * from the shared CommercialsSchedulerService singleton. The constructor draws everything once
 * from the service state, copies the scheduler settings into the combos and toggles, then
 * subscribes to three service events whose handlers redraw the matching section on the UI thread.
 * Spot rows are built in code and carry their SpotItem in Tag, so the row buttons and the
 * list-clearing step can find it again. User actions call service methods and mostly leave the
 * redraw to those events. A 300 ms timer polls the jingle player for position while a spot is
 * playing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using StreamBoss.Services;

namespace StreamBoss.Views.Commercials;

public partial class CommercialsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Every access goes through the singleton with no local copy, so each read sees the service's
    /// current state.
    /// </summary>
    private static CommercialsSchedulerService Svc => CommercialsSchedulerService.Instance;

    /// <summary>
    /// Becomes true only at the end of the constructor, so ComboIntervalo_SelectionChanged ignores
    /// selection changes caused by initialization and by the SelectComboByTag calls that seed the
    /// combos.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so ProgressTick can write to controls directly.
    /// RefreshNowPlaying starts and stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _progressTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(300)
    };

    public CommercialsView()
    {
        InitializeComponent();

        // The first render happens before the event subscriptions, so these calls only draw state
        // that already exists.
        RenderSpotList();
        RefreshNowPlaying();
        RefreshSchedulerUi();
        // The combos are matched by Tag string: an interval of 30 selects the item whose Tag is
        // "30". If no item matches, the current selection stays.
        SelectComboByTag(ComboIntervalo, Svc.IntervalMinutes.ToString());
        SelectComboByTag(ComboSpotsBloque, Svc.SpotsPerBlock.ToString());
        ToggleAutoRotar.IsChecked = Svc.AutoRotate;
        ToggleScheduler.IsChecked = Svc.IsSchedulerEnabled;
        // The flag is set only after seeding, so the seeding above did not push settings back into
        // the service.
        _uiReady = true;

        _progressTimer.Tick += ProgressTick;
        // If nothing is playing, the timer stays off until RefreshNowPlaying starts it.
        if (Svc.NowPlaying is not null) _progressTimer.Start();

        // Each handler queues its refresh with Dispatcher.InvokeAsync, so the redraw runs on the
        // UI thread whichever thread raised the event.
        Svc.SpotsChanged += OnSpotsChanged;
        Svc.NowPlayingChanged += OnNowPlayingChanged;
        Svc.SchedulerStateChanged += OnSchedulerStateChanged;
        // The singleton outlives this view, and its events hold references to these handlers.
        // Detaching them here stops the service from keeping a closed view alive and redrawing it.
        Unloaded += (_, _) =>
        {
            _progressTimer.Stop();
            Svc.SpotsChanged -= OnSpotsChanged;
            Svc.NowPlayingChanged -= OnNowPlayingChanged;
            Svc.SchedulerStateChanged -= OnSchedulerStateChanged;
        };
    }

    private void OnSpotsChanged() => Dispatcher.InvokeAsync(RenderSpotList);
    private void OnNowPlayingChanged() => Dispatcher.InvokeAsync(RefreshNowPlaying);
    private void OnSchedulerStateChanged() => Dispatcher.InvokeAsync(RefreshSchedulerUi);

    /// <summary>
    /// Rebuilds the spot rows. Only Borders tagged with a SpotItem are removed, so fixed children
    /// such as the TxtSpotVacio placeholder survive. New rows are inserted just before that
    /// placeholder.
    /// </summary>
    private void RenderSpotList()
    {
        // ToList takes a snapshot first, because removing from Children while enumerating it would
        // throw.
        foreach (var child in SpotList.Children.OfType<Border>().Where(b => b.Tag is SpotItem).ToList())
            SpotList.Children.Remove(child);

        var allSpots = Svc.Spots;
        // The count always uses the whole library, not the filtered list: "1 spot", "3 spots".
        TxtSpotCount.Text = $"{allSpots.Count} spot{(allSpots.Count == 1 ? "" : "s")}";

        // Filtro de búsqueda
        var filter = TxtBuscarSpot?.Text?.Trim() ?? "";
        // The filter matches on name or sponsor, case-insensitively. For example, "rad" matches a
        // spot named "Radio Promo".
        var spots = string.IsNullOrEmpty(filter)
            ? allSpots
            : allSpots.Where(s =>
                s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                s.Sponsor.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        TxtSpotVacio.Visibility = spots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Mensaje más descriptivo cuando el filtro no arroja resultados
        if (spots.Count == 0 && allSpots.Count > 0)
            TxtSpotVacioMsg.Text = "Sin resultados para esa búsqueda";
        else
            TxtSpotVacioMsg.Text = "No hay spots en la biblioteca";

        // Rows keep the service order. If the placeholder sits at index 1 and there are three
        // spots, the rows land at 1, 2 and 3 and the placeholder moves to 4.
        var insertIdx = SpotList.Children.IndexOf(TxtSpotVacio);
        foreach (var spot in spots)
            SpotList.Children.Insert(insertIdx++, BuildSpotRow(spot));
    }

    /// <summary>
    /// Every keystroke rebuilds the whole list from the service.
    /// </summary>
    private void TxtBuscarSpot_TextChanged(object sender, TextChangedEventArgs e)
        => RenderSpotList();

    /// <summary>
    /// Builds one row: a stretching name column, then fixed-width columns for target toggle,
    /// priority, duration, plays and actions. "TV" and "Both" get a red tint; any other target is
    /// treated as radio and gets green.
    /// </summary>
    private Border BuildSpotRow(SpotItem spot)
    {
        var hasTv = spot.Target is "TV" or "Both";
        var row = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(8),
            Tag = spot,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x35)),
            BorderThickness = new Thickness(1),
            BorderBrush = hasTv
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 0xEF, 0x44, 0x44))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 0x22, 0xC5, 0x5E))
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });  // toggle
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });   // prioridad
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });   // duración
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });   // plays
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(114) });  // acciones

        // Nombre + estado + sub
        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var topRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        topRow.Children.Add(new TextBlock
        {
            Text = spot.Name, FontWeight = FontWeights.SemiBold,
            Foreground = GetBrush("BrText"), TextTrimming = TextTrimming.CharacterEllipsis
        });
        topRow.Children.Add(BuildStatusBadge(spot.StatusText));
        namePanel.Children.Add(topRow);
        var sub = string.IsNullOrWhiteSpace(spot.Sponsor)
            ? System.IO.Path.GetFileName(spot.Path)
            : spot.Sponsor + " · " + System.IO.Path.GetFileName(spot.Path);
        namePanel.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = GetBrush("BrTextMuted"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(namePanel, 0);
        grid.Children.Add(namePanel);

        // Toggle radio/TV
        var toggleIcon = spot.Target switch { "TV" => "📺", "Both" => "🔀", _ => "📻" };
        var toggleTip = spot.Target switch { "TV" => "TV — clic para Ambos", "Both" => "Ambos — clic para Radio", _ => "Radio — clic para TV" };
        var toggleBtn = new Button
        {
            Content = toggleIcon, FontSize = 13, Width = 40, Height = 28,
            ToolTip = toggleTip,
            Background = hasTv
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 0xEF, 0x44, 0x44))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 0x22, 0xC5, 0x5E)),
            BorderThickness = new Thickness(0), Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The lambda captures this row's spot. Nothing is redrawn locally, so the new icon appears
        // only when the list is rebuilt.
        toggleBtn.Click += (_, _) => { Svc.ToggleTarget(spot); };
        Grid.SetColumn(toggleBtn, 1);
        grid.Children.Add(toggleBtn);

        // Prioridad
        var priorityColor = spot.Priority switch
        {
            "Alta" => System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44),
            "Baja" => System.Windows.Media.Color.FromRgb(0x64, 0x64, 0x88),
            _ => System.Windows.Media.Color.FromRgb(0xA7, 0x8B, 0xFA)
        };
        var priorityPanel = new TextBlock
        {
            Text = spot.Priority, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(priorityColor),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(priorityPanel, 2);
        grid.Children.Add(priorityPanel);

        // Duración
        var durPanel = new TextBlock
        {
            Text = spot.DurationText, Foreground = GetBrush("BrText"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(durPanel, 3);
        grid.Children.Add(durPanel);

        // Plays
        var playsPanel = new TextBlock
        {
            Text = spot.PlayCountText, Foreground = GetBrush("BrTextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(playsPanel, 4);
        grid.Children.Add(playsPanel);

        // Acciones
        var actPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // All three action buttons put the spot in Tag, and their shared handlers read it back
        // from the sender.
        var playBtn = new Button
        {
            Content = "▶", FontSize = 12, Width = 28, Height = 28, ToolTip = "Reproducir",
            Margin = new Thickness(0, 0, 3, 0), Foreground = GetBrush("BrOrange"), Tag = spot
        };
        // SetResourceReference keeps the style linked to the "BtnIcon" resource, so later resource
        // changes still apply.
        playBtn.SetResourceReference(StyleProperty, "BtnIcon");
        playBtn.Click += BtnPlaySpot_Click;
        actPanel.Children.Add(playBtn);

        var editBtn = new Button
        {
            Content = "✎", FontSize = 12, Width = 28, Height = 28, ToolTip = "Editar",
            Margin = new Thickness(0, 0, 3, 0), Foreground = GetBrush("BrTextMuted"), Tag = spot
        };
        editBtn.SetResourceReference(StyleProperty, "BtnIcon");
        editBtn.Click += BtnEditSpot_Click;
        actPanel.Children.Add(editBtn);

        var delBtn = new Button
        {
            Content = "🗑", FontSize = 12, Width = 28, Height = 28, ToolTip = "Eliminar",
            Foreground = GetBrush("BrRed"), Tag = spot
        };
        delBtn.SetResourceReference(StyleProperty, "BtnIcon");
        delBtn.Click += BtnDeleteSpot_Click;
        actPanel.Children.Add(delBtn);

        Grid.SetColumn(actPanel, 5);
        grid.Children.Add(actPanel);

        row.Child = grid;
        return row;
    }

    /// <summary>
    /// Builds a status badge. Text and background use the same hue; the background gets alpha 40 of
    /// 255, which turns it into a faint tint. Unknown status strings fall back to grey.
    /// </summary>
    private static Border BuildStatusBadge(string status)
    {
        var (bg, text) = status switch
        {
            "Activo"           => (System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E), System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E)),
            "Fuera de horario" => (System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B), System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
            "Programado"       => (System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8), System.Windows.Media.Color.FromRgb(0x38, 0xBD, 0xF8)),
            _                  => (System.Windows.Media.Color.FromRgb(0x64, 0x64, 0x88), System.Windows.Media.Color.FromRgb(0x64, 0x64, 0x88))
        };
        var badge = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, bg.R, bg.G, bg.B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = status, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(text) }
        };
        return badge;
    }

    /// <summary>
    /// When nothing is playing, it clears the labels, hides the target badge and stops the timer.
    /// Otherwise it shows the name (with " — sponsor" when there is one) and the target badge, then
    /// starts the timer. The time text and the bar are left to the first tick.
    /// </summary>
    private void RefreshNowPlaying()
    {
        var now = Svc.NowPlaying;
        if (now is null)
        {
            _progressTimer.Stop();
            TxtNowPlaying.Text = "—"; TxtNowTime.Text = "00:00 / 00:00";
            PbNowPlaying.Value = 0; BadgeNowTarget.Visibility = Visibility.Collapsed;
            return;
        }
        TxtNowPlaying.Text = string.IsNullOrWhiteSpace(now.Sponsor) ? now.Name : now.Name + " — " + now.Sponsor;
        var isTv = now.Target is "TV" or "Both";
        TxtNowTarget.Text = now.Target switch { "TV" => "📺 TV", "Both" => "🔀 Radio + TV", _ => "📻 Radio" };
        TxtNowTarget.Foreground = isTv
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xC5, 0x5E));
        BadgeNowTarget.Background = isTv
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0xEF, 0x44, 0x44))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 0x22, 0xC5, 0x5E));
        BadgeNowTarget.Visibility = Visibility.Visible;
        _progressTimer.Start();
    }

    /// <summary>
    /// Never reset, so only the first progress failure in this view's lifetime reaches the log.
    /// </summary>
    private bool _progressTickErrorLogged;

    /// <summary>
    /// Reads position and duration from RadioEngineService's JinglePlayer. Minutes are truncated
    /// and seconds padded: 75 s gives "1:15". The bar is a percentage: 30 s of 120 s gives 25. A
    /// zero duration gives 0 instead of dividing by zero.
    /// </summary>
    private void ProgressTick(object? sender, EventArgs e)
    {
        // Skips the poll when the service reports nothing playing, even if a stop has not reached
        // RefreshNowPlaying yet.
        if (Svc.NowPlaying is null) return;
        try
        {
            var ap = RadioEngineService.Instance.JinglePlayer;
            var pos = ap.Position; var dur = ap.Duration;
            TxtNowTime.Text = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2} / {(int)dur.TotalMinutes}:{dur.Seconds:D2}";
            PbNowPlaying.Value = dur.TotalSeconds > 0 ? pos.TotalSeconds / dur.TotalSeconds * 100 : 0;
        }
        catch (Exception ex)
        {
            // Error leyendo progreso del player; loguear una sola vez para no saturar el log.
            if (!_progressTickErrorLogged)
            {
                _progressTickErrorLogged = true;
                Serilog.Log.Warning(ex, "CommercialsView: error leyendo progreso de JinglePlayer");
            }
        }
    }

    /// <summary>
    /// Rebuilds the queue with exactly two entries: NextBlockTime and one interval later. For
    /// example, 14:30:00 with a 30-minute interval shows 14:30:00 in orange and 15:00:00 in purple.
    /// Setting IsChecked in code does not raise Click, so this does not re-enter
    /// ToggleScheduler_Click.
    /// </summary>
    private void RefreshSchedulerUi()
    {
        BadgeScheduler.Visibility = Svc.IsSchedulerEnabled ? Visibility.Visible : Visibility.Collapsed;
        TxtSchedulerStatus.Text = $"AUTO {Svc.IntervalMinutes}m";
        ToggleScheduler.IsChecked = Svc.IsSchedulerEnabled;
        QueueList.Children.Clear();
        // When the scheduler is off, the queue stays empty and the placeholder shows.
        if (!Svc.IsSchedulerEnabled) { TxtQueueVacio.Visibility = Visibility.Visible; return; }
        TxtQueueVacio.Visibility = Visibility.Collapsed;
        var times = new[] { Svc.NextBlockTime, Svc.NextBlockTime.AddMinutes(Svc.IntervalMinutes) };
        foreach (var t in times)
        {
            // Only an entry equal to NextBlockTime is orange. With an interval of 0, both entries
            // would be equal and both would be orange.
            var color = t == Svc.NextBlockTime ? "#F97316" : "#A78BFA";
            var row = new Border
            {
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(6),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x35))
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = $"Bloque — {t:HH:mm:ss}", Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)), FontWeight = FontWeights.Bold, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = $"{Svc.SpotsPerBlock} spot(s)", Foreground = GetBrush("BrTextMuted"), FontSize = 11 });
            row.Child = panel;
            QueueList.Children.Add(row);
        }
    }

    /// <summary>
    /// Runs two dialogs in a row, a file picker and then SpotDialog; cancelling either one stops
    /// the add. A failure shows the service's error, or a generic message when that is null.
    /// Success redraws nothing here.
    /// </summary>
    private void BtnAgregarSpot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Seleccionar Spot Publicitario",
            Filter = "Audio|*.mp3;*.wav;*.aac;*.ogg;*.flac|Todos|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        var dlg2 = new Views.Commercials.SpotDialog(dlg.FileName) { Owner = Window.GetWindow(this) };
        if (dlg2.ShowDialog() != true || dlg2.Result is null) return;

        var r = dlg2.Result;
        var (ok, error) = Svc.AddSpot(r.Path, r.Name, r.Sponsor, r.Target, r.Priority,
                           r.Days, r.TimeStart, r.TimeEnd, r.DateFrom, r.DateTo);
        if (!ok)
            System.Windows.MessageBox.Show(error ?? "No se pudo agregar el spot.",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Hands both the original spot and the edited result to the service, which applies the change.
    /// </summary>
    private void BtnEditSpot_Click(object sender, RoutedEventArgs e)
    {
        if (((System.Windows.Controls.Button)sender).Tag is not SpotItem spot) return;
        var dlg = new Views.Commercials.SpotDialog(spot) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result is null) return;
        Svc.UpdateSpot(spot, dlg.Result);
    }

    /// <summary>
    /// Any false result from PlayNow is shown as the missing-file message with the spot's path.
    /// </summary>
    private void BtnPlaySpot_Click(object sender, RoutedEventArgs e)
    {
        if (((System.Windows.Controls.Button)sender).Tag is not SpotItem spot) return;
        if (!Svc.PlayNow(spot))
            System.Windows.MessageBox.Show($"Archivo no encontrado:\n{spot.Path}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// The spot is removed only when the user answers Yes.
    /// </summary>
    private void BtnDeleteSpot_Click(object sender, RoutedEventArgs e)
    {
        if (((System.Windows.Controls.Button)sender).Tag is not SpotItem spot) return;
        if (System.Windows.MessageBox.Show($"¿Eliminar \"{spot.Name}\"?", "Confirmar",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        Svc.RemoveSpot(spot);
    }

    private void BtnStopSpot_Click(object sender, RoutedEventArgs e)
    {
        Svc.StopCurrent();
    }

    /// <summary>
    /// An empty library is checked first so it gets its own message. Otherwise a false result from
    /// PlayNextBlock means no spot is currently eligible.
    /// </summary>
    private void BtnPlayBlock_Click(object sender, RoutedEventArgs e)
    {
        if (Svc.Spots.Count == 0) { System.Windows.MessageBox.Show("Agrega spots primero."); return; }
        if (!Svc.PlayNextBlock())
            System.Windows.MessageBox.Show("Ningún spot está disponible ahora mismo (todos fuera de horario o vigencia).",
                "Reproducir bloque", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Click runs after the toggle has flipped, so IsChecked already holds the new state. The UI
    /// config is applied before starting, and the checkbox is unchecked again if the start is
    /// refused.
    /// </summary>
    private void ToggleScheduler_Click(object sender, RoutedEventArgs e)
    {
        if (ToggleScheduler.IsChecked == true)
        {
            ApplySchedulerConfigFromUi();
            if (!Svc.StartScheduler()) { System.Windows.MessageBox.Show("Agrega spots primero."); ToggleScheduler.IsChecked = false; }
        }
        else Svc.StopScheduler();
    }

    private void ComboIntervalo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Besides _uiReady, the other two controls are null-checked because SelectionChanged can
        // fire during InitializeComponent, before later named elements are assigned.
        if (!_uiReady || ComboSpotsBloque is null || ToggleAutoRotar is null) return;
        ApplySchedulerConfigFromUi();
        // A running scheduler is stopped and started again after reconfiguring. A stopped
        // scheduler stays stopped.
        if (Svc.IsSchedulerEnabled) { Svc.StopScheduler(); Svc.StartScheduler(); }
    }

    /// <summary>
    /// Applies the config and starts the scheduler only if the toggle is on; it never stops it. The
    /// status text can be overwritten later by RefreshSchedulerUi.
    /// </summary>
    private void BtnGuardarConfig_Click(object sender, RoutedEventArgs e)
    {
        ApplySchedulerConfigFromUi();
        if (ToggleScheduler.IsChecked == true) Svc.StartScheduler();
        TxtSchedulerStatus.Text = "Config. guardada";
    }

    /// <summary>
    /// Reads the interval, spots per block and auto-rotate from the controls in one call.
    /// </summary>
    private void ApplySchedulerConfigFromUi()
        => Svc.ConfigureScheduler(GetSelectedInterval(), GetSelectedSpotsPerBlock(), ToggleAutoRotar.IsChecked == true);

    /// <summary>
    /// Falls back to 30 when nothing is selected or the item's Tag is not an integer.
    /// </summary>
    private int GetSelectedInterval()
    {
        if (ComboIntervalo.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), out var v)) return v;
        return 30;
    }

    /// <summary>
    /// Falls back to 2 when nothing is selected or the item's Tag is not an integer.
    /// </summary>
    private int GetSelectedSpotsPerBlock()
    {
        if (ComboSpotsBloque.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), out var v)) return v;
        return 2;
    }

    /// <summary>
    /// The first item with a matching Tag is selected. If none matches, the combo keeps its
    /// selection.
    /// </summary>
    private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, string tag)
    {
        foreach (var obj in combo.Items)
            if (obj is System.Windows.Controls.ComboBoxItem item && item.Tag?.ToString() == tag) { combo.SelectedItem = item; return; }
    }

    /// <summary>
    /// Looks the key up in application resources. It returns grey when the key is missing or the
    /// resource is not a Brush.
    /// </summary>
    private static System.Windows.Media.Brush GetBrush(string key)
        => System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
}
