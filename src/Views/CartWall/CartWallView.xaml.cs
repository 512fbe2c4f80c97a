/*
 * Runs a 25-pad cart wall, a recent-playback log and an auxiliary player queue, all built in code
 * from state held by the CartWallService, AuxPlayerService and PlaybackHistoryService singletons.
 * The constructor maps one-character slot labels to keyboard keys, builds the pads, log and queue,
 * subscribes to service events and starts a 200 ms countdown timer, and the Unloaded handler
 * removes those subscriptions and stops the timer. Service events are queued onto the UI
 * dispatcher and redraw just the pad, log or queue they concern. Pad clicks, hotkeys and menus
 * call into CartWallService, while the view keeps its own per-pad start times and durations to
 * draw remaining-time countdowns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StreamBoss.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace StreamBoss.Views.CartWall;

public partial class CartWallView : UserControl
{
    /// <summary>
    /// Palette applied to newly assigned pads by AssignPad as PadColors[idx % PadColors.Length];
    /// with 14 entries, pad 14 gets the first colour again and pad 16 gets the third.
    /// </summary>
    private static readonly Color[] PadColors = new[]
    {
        Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0x5B, 0x21, 0xB6),
        Color.FromRgb(0x93, 0x33, 0xEA), Color.FromRgb(0x6D, 0x28, 0xD9),
        Color.FromRgb(0xF9, 0x73, 0x16), Color.FromRgb(0xEA, 0x58, 0x0C),
        Color.FromRgb(0xC2, 0x41, 0x0C),
        Color.FromRgb(0x06, 0xB6, 0xD4), Color.FromRgb(0x22, 0xC5, 0x5E),
        Color.FromRgb(0x16, 0xA3, 0x4A), Color.FromRgb(0x15, 0x80, 0x3D),
        Color.FromRgb(0x08, 0x91, 0xB2), Color.FromRgb(0x3B, 0x82, 0xF6),
        Color.FromRgb(0x25, 0x63, 0xEB),
    };

    /// <summary>
    /// Each of these per-pad arrays is indexed by slot number 0–24 and sized to match the 25 pads
    /// built in BuildPads.
    /// </summary>
    private readonly Border[] _padBorders = new Border[25];
    /// <summary>
    /// Refilled by every RefreshPadContent call, so it always points at the timer label inside the
    /// pad's current content.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock[] _padTimerLabels = new System.Windows.Controls.TextBlock[25];
    /// <summary>
    /// A null entry means no countdown is shown for that pad; TriggerPad sets it and
    /// OnSlotPlayingChanged clears it when playback stops.
    /// </summary>
    private readonly DateTime?[] _padTriggerAt = new DateTime?[25];
    /// <summary>
    /// Length of the clip returned by Trigger, used with _padTriggerAt to work out the time
    /// remaining.
    /// </summary>
    private readonly TimeSpan[] _padDuration = new TimeSpan[25];
    /// <summary>
    /// Maps a pressed key to a pad index; only slots whose label is a single digit or letter get an
    /// entry.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Key, int> _hotKeyMap = new();
    /// <summary>
    /// Created on the UI thread, so Tick runs on the dispatcher and can write to the timer labels
    /// directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _padTimerTick =
        new() { Interval = TimeSpan.FromMilliseconds(200) };

    public CartWallView()
    {
        // Must run first because BuildPads, UpdateStatusBadge and the log setup use named XAML
        // elements such as PadGrid, TxtSlotsStatus and LogList.
        InitializeComponent();

        // Build hotkey → slot index map for number/letter keys
        for (int i = 0; i < 25; i++)
        {
            // Assumes SlotLabels holds at least 25 entries, one per pad.
            var lbl = CartWallService.SlotLabels[i];
            // Digits map through the contiguous D0–D9 range, e.g. "7" gives Key.D0 + 7 = Key.D7;
            // letters count from 'A', so "C" gives Key.A + 2 = Key.C. Labels longer than one
            // character fall to Key.None and get no hotkey.
            Key key = lbl switch
            {
                "0" => Key.D0,
                _ when lbl.Length == 1 && char.IsDigit(lbl[0]) => Key.D0 + (lbl[0] - '0'),
                _ when lbl.Length == 1 && char.IsLetter(lbl[0]) => Key.A + (lbl[0] - 'A'),
                _ => Key.None,
            };
            // If two slots share a label, the later index overwrites the earlier one and wins the
            // key.
            if (key != Key.None) _hotKeyMap[key] = i;
        }

        // BuildPads must fill _padBorders before any service event calls RefreshPadContent(idx),
        // which reads from that array.
        BuildPads();
        UpdateStatusBadge();
        RenderAuxQueue();
        RefreshAuxTransport();

        // Populate log from history
        LogList.Children.Clear();
        // Capped at 50 rows, the same limit OnHistoryEntryAdded keeps when it adds new entries.
        foreach (var h in PlaybackHistoryService.Instance.Entries.Take(50))
            LogList.Children.Add(BuildLogRow(h));

        // Subscribe events
        CartWallService.Instance.SlotAssignmentChanged += OnSlotAssignmentChanged;
        // These handlers are attached to long-lived singletons, so each one is removed in the
        // Unloaded handler below; otherwise the services would keep the view alive and keep
        // updating it.
        CartWallService.Instance.SlotPlayingChanged += OnSlotPlayingChanged;
        AuxPlayerService.Instance.QueueChanged += OnAuxQueueChanged;
        AuxPlayerService.Instance.TrackChanged += OnAuxTrackChanged;
        AuxPlayerService.Instance.PlaybackStateChanged += OnAuxPlaybackStateChanged;
        PlaybackHistoryService.Instance.EntryAdded += OnHistoryEntryAdded;

        // The 200 ms tick redraws every running pad countdown, so the displayed seconds lag real
        // time by at most one tick.
        _padTimerTick.Tick += PadTimerTick_Tick;
        _padTimerTick.Start();

        // Keyboard: focus the view so keys work
        Focusable = true;
        // Key events only reach a focused element, so the view makes itself focusable and takes
        // focus once it is loaded.
        Loaded += (_, _) => Focus();
        KeyDown += CartWallView_KeyDown;
        // Mirrors every subscription made above and stops the timer so no further ticks write to
        // discarded labels.
        Unloaded += (_, _) =>
        {
            CartWallService.Instance.SlotAssignmentChanged -= OnSlotAssignmentChanged;
            CartWallService.Instance.SlotPlayingChanged -= OnSlotPlayingChanged;
            AuxPlayerService.Instance.QueueChanged -= OnAuxQueueChanged;
            AuxPlayerService.Instance.TrackChanged -= OnAuxTrackChanged;
            AuxPlayerService.Instance.PlaybackStateChanged -= OnAuxPlaybackStateChanged;
            PlaybackHistoryService.Instance.EntryAdded -= OnHistoryEntryAdded;
            _padTimerTick.Tick -= PadTimerTick_Tick;
            _padTimerTick.Stop();
        };
    }

    // ──────────────────────────────────────────────────────────────────────────
    // PAD GRID
    // ──────────────────────────────────────────────────────────────────────────

    private void BuildPads()
    {
        // Clears the grid first so a rebuild does not leave stale pads, and overwrites each
        // _padBorders entry with the new Border.
        PadGrid.Children.Clear();
        for (int i = 0; i < 25; i++)
        {
            var pad = BuildPad(i);
            _padBorders[i] = pad;
            PadGrid.Children.Add(pad);
        }
    }

    /// <summary>
    /// Each handler captures idx. Setting Handled keeps the click from bubbling further up the
    /// visual tree.
    /// </summary>
    private Border BuildPad(int idx)
    {
        var pad = new Border
        {
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1.5),
            Tag = idx,
        };

        pad.MouseLeftButtonDown += (_, e) => { OnPadClick(idx); e.Handled = true; };
        // The pad itself is passed in so the context menu opens positioned against the pad that
        // was right-clicked.
        pad.MouseRightButtonDown += (_, e) => { ShowPadMenu(idx, pad); e.Handled = true; };

        RefreshPadContent(idx, pad);
        return pad;
    }

    /// <summary>
    /// Looks the border up in _padBorders; if it has not been built yet, the entry is null and the
    /// other overload returns without doing anything.
    /// </summary>
    private void RefreshPadContent(int idx) => RefreshPadContent(idx, _padBorders[idx]);

    private void RefreshPadContent(int idx, Border pad)
    {
        if (pad == null) return;

        // Playing state and assignment are read fresh from the service on each refresh instead of
        // being cached here.
        var slot = CartWallService.Instance.Slots[idx];
        bool hasFile = !string.IsNullOrEmpty(slot.FilePath);
        bool playing = CartWallService.Instance.IsSlotPlaying(idx);

        // Background
        var col = ParseColor(slot.ColorHex);
        // Alpha 40 of 255 gives a faint tint of the slot colour behind the pad content.
        pad.Background = new SolidColorBrush(Color.FromArgb(40, col.R, col.G, col.B));
        // There are three border states: near-opaque white while playing, the slot colour at alpha
        // 0x8C when a file is assigned, and the slot colour at 0x32 when the pad is empty. The
        // thicker 2.5 border below also marks a pad as playing.
        pad.BorderBrush = new SolidColorBrush(playing
            ? Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)
            : hasFile ? Color.FromArgb(0x8C, col.R, col.G, col.B)
                      : Color.FromArgb(0x32, col.R, col.G, col.B));
        pad.BorderThickness = new Thickness(playing ? 2.5 : 1.5);

        // Content
        var content = new Grid();
        // This star-sized row takes whatever height the name and timer rows leave. The label badge
        // (top-left) and the icon (centred) both sit in it.
        content.RowDefinitions.Add(new RowDefinition());             // label bar + icon
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // name
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // timer

        // Slot label badge
        var labelBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 5, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(80, col.R, col.G, col.B)),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = slot.Label,
                Foreground = new SolidColorBrush(col),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
            },
        };
        Grid.SetRow(labelBorder, 0);

        // Center icon (▶ or +)
        var icon = new System.Windows.Controls.TextBlock
        {
            Text = hasFile ? "▶" : "+",
            FontSize = hasFile ? 20 : 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = hasFile
                ? new SolidColorBrush(col)
                : new SolidColorBrush(Color.FromArgb(0x50, 0x96, 0x96, 0xC8)),
        };
        Grid.SetRow(icon, 0);

        // Sound name
        var nameLabel = new System.Windows.Controls.TextBlock
        {
            Text = hasFile ? slot.DisplayName : "(Vacío)",
            Foreground = hasFile ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x50, 0x96, 0x96, 0xC8)),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 2),
        };
        Grid.SetRow(nameLabel, 1);

        // Timer
        var timerLabel = new System.Windows.Controls.TextBlock
        {
            Text = "",
            FontSize = 9,
            TextAlignment = TextAlignment.Center,
            FontFamily = new FontFamily("Consolas"),
            Foreground = new SolidColorBrush(Color.FromArgb(0xA0, col.R, col.G, col.B)),
        };
        Grid.SetRow(timerLabel, 2);
        // The content grid is rebuilt on each refresh, so the new timer label replaces the old
        // reference; a running countdown continues writing into the new label on the next tick.
        _padTimerLabels[idx] = timerLabel;

        content.Children.Add(labelBorder);
        content.Children.Add(icon);
        content.Children.Add(nameLabel);
        content.Children.Add(timerLabel);

        pad.Child = content;
    }

    /// <summary>
    /// Any exception from the conversion, such as from an unparseable hex string, falls back to the
    /// same colour as the first palette entry.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Color.FromRgb(0x7C, 0x3A, 0xED); }
    }

    /// <summary>
    /// Clicking an empty pad opens the file picker to assign a sound instead of playing.
    /// </summary>
    private void OnPadClick(int idx)
    {
        if (string.IsNullOrEmpty(CartWallService.Instance.Slots[idx].FilePath))
        {
            AssignPad(idx);
            return;
        }
        TriggerPad(idx);
    }

    private void TriggerPad(int idx)
    {
        // The service returns the clip length. TimeSpan.Zero is treated as a failed play, and no
        // countdown is started.
        var dur = CartWallService.Instance.Trigger(idx);
        if (dur == TimeSpan.Zero)
        {
            MessageBox.Show("No se pudo reproducir este sonido — el archivo puede haberse movido o borrado.",
                "Cart Wall", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Starts the countdown. PadTimerTick_Tick subtracts the time elapsed since this moment
        // from _padDuration.
        _padTriggerAt[idx] = DateTime.Now;
        _padDuration[idx] = dur;
    }

    private void AssignPad(int idx)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Asignar sonido al pad {CartWallService.Instance.Slots[idx].Label}",
            Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*",
        };
        if (dlg.ShowDialog() != true) return;

        // Formats each channel as two hex digits, e.g. a component of 12 becomes "0C", giving a
        // "#RRGGBB" string for SetColor.
        var nextColor = PadColors[idx % PadColors.Length];
        var hex = $"#{nextColor.R:X2}{nextColor.G:X2}{nextColor.B:X2}";
        // No pad redraw happens here; the service's SlotAssignmentChanged event leads to
        // OnSlotAssignmentChanged, which refreshes the pad.
        CartWallService.Instance.AssignSlot(idx, dlg.FileName, null);
        CartWallService.Instance.SetColor(idx, hex);
    }

    /// <summary>
    /// A new menu is built on every right-click, so the enabled states match the slot's current
    /// assignment. Only "assign" stays enabled on an empty pad.
    /// </summary>
    private void ShowPadMenu(int idx, Border pad)
    {
        bool hasFile = !string.IsNullOrEmpty(CartWallService.Instance.Slots[idx].FilePath);
        var menu = new ContextMenu { Background = new SolidColorBrush(Color.FromRgb(0x14, 0x12, 0x28)) };

        var playItem = new MenuItem { Header = "▶  Reproducir", IsEnabled = hasFile,
            Foreground = Brushes.White, FontSize = 12 };
        playItem.Click += (_, _) => TriggerPad(idx);

        var renameItem = new MenuItem { Header = "✏  Renombrar", IsEnabled = hasFile,
            Foreground = Brushes.White, FontSize = 12 };
        renameItem.Click += (_, _) => RenamePad(idx);

        var assignItem = new MenuItem { Header = "📂  Asignar archivo",
            Foreground = Brushes.White, FontSize = 12 };
        assignItem.Click += (_, _) => AssignPad(idx);

        var clearItem = new MenuItem { Header = "🗑  Quitar del pad", IsEnabled = hasFile,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)), FontSize = 12 };
        clearItem.Click += (_, _) => ClearPad(idx);

        menu.Items.Add(playItem);
        menu.Items.Add(renameItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(assignItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(clearItem);
        menu.PlacementTarget = pad;
        menu.IsOpen = true;
    }

    private void RenamePad(int idx)
    {
        var current = CartWallService.Instance.Slots[idx].DisplayName;
        // The owner is set so the dialog is tied to this view's window. NombreLista holds the text
        // the user entered.
        var dlg = new RadioDJ.NombreListaDialog("Renombrar sonido", current) { Owner = Window.GetWindow(this) };
        // A cancelled dialog or a blank name leaves the slot unchanged; otherwise the name is
        // trimmed before it is stored.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.NombreLista)) return;
        CartWallService.Instance.RenameSlot(idx, dlg.NombreLista.Trim());
    }

    private void ClearPad(int idx)
    {
        var slot = CartWallService.Instance.Slots[idx];
        var result = MessageBox.Show($"¿Quitar \"{slot.DisplayName}\" del pad {slot.Label}?",
            "Cart Wall", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        // Runs only after the user confirms with Yes; the redraw comes through the service's
        // assignment event.
        CartWallService.Instance.ClearSlot(idx);
    }

    // ──────────────────────────────────────────────────────────────────────────
    // CODA EVENTS
    // ──────────────────────────────────────────────────────────────────────────

    private void OnSlotAssignmentChanged(int idx)
    {
        // InvokeAsync queues the redraw on the UI dispatcher, so this handler works whichever
        // thread raised the event.
        Dispatcher.InvokeAsync(() =>
        {
            RefreshPadContent(idx);
            UpdateStatusBadge();
        });
    }

    private void OnSlotPlayingChanged(int idx, bool playing)
    {
        Dispatcher.InvokeAsync(() =>
        {
            RefreshPadContent(idx);
            if (!playing)
            {
                // Clearing the start time stops PadTimerTick_Tick from updating this pad, and
                // blanking the label removes the last countdown value.
                _padTriggerAt[idx] = null;
                _padTimerLabels[idx].Text = "";
            }
        });
    }

    /// <summary>
    /// remaining = duration − elapsed, clamped at zero. For a 30 s clip started 12.4 s ago that is
    /// 17.6 s, shown as "0:17"; for 75 s it shows "1:15". A finished clip stays at "0:00" until the
    /// stop event clears it.
    /// </summary>
    private void PadTimerTick_Tick(object? sender, EventArgs e)
    {
        for (int i = 0; i < 25; i++)
        {
            if (_padTriggerAt[i] is DateTime started)
            {
                var remaining = _padDuration[i] - (DateTime.Now - started);
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                _padTimerLabels[i].Text = $"{(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
            }
        }
    }

    private void UpdateStatusBadge()
    {
        // Counts the slots that have a file path; empty or null paths count as unassigned.
        int assigned = CartWallService.Instance.Slots.Count(s => !string.IsNullOrEmpty(s.FilePath));
        TxtSlotsStatus.Text = $"Slots: {assigned}/25 asignados";
    }

    // ──────────────────────────────────────────────────────────────────────────
    // HOTKEYS
    // ──────────────────────────────────────────────────────────────────────────

    private void CartWallView_KeyDown(object sender, KeyEventArgs e)
    {
        // The key is consumed only when its pad has a file. Keys for empty pads or unmapped keys
        // are left unhandled and keep bubbling.
        if (_hotKeyMap.TryGetValue(e.Key, out int idx))
        {
            var slot = CartWallService.Instance.Slots[idx];
            if (!string.IsNullOrEmpty(slot.FilePath)) { TriggerPad(idx); e.Handled = true; }
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // MASTER CONTROLS
    // ──────────────────────────────────────────────────────────────────────────

    private void SliderMasterVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Divides the slider value by 100, so a value of 75 sets the clip volume to 0.75.
        RadioEngineService.Instance.ClipVolume = (float)(e.NewValue / 100.0);
    }

    private void BtnStopAll_Click(object sender, RoutedEventArgs e)
    {
        CartWallService.Instance.StopAll();
    }

    // ──────────────────────────────────────────────────────────────────────────
    // PLAYBACK LOG
    // ──────────────────────────────────────────────────────────────────────────

    private void OnHistoryEntryAdded(PlaybackHistoryService.HistoryEntry entry)
    {
        // The newest entry goes to the top; once the list passes 50 rows the bottom row, the
        // oldest shown, is removed.
        Dispatcher.InvokeAsync(() =>
        {
            LogList.Children.Insert(0, BuildLogRow(entry));
            if (LogList.Children.Count > 50)
                LogList.Children.RemoveAt(LogList.Children.Count - 1);
        });
    }

    /// <summary>
    /// Static, with no view state, so the constructor can use it to fill the log before any events
    /// are subscribed. The row has four columns: time, title, source badge and duration.
    /// </summary>
    private static Grid BuildLogRow(PlaybackHistoryService.HistoryEntry entry)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        // Local helper that places an element in a column and adds it to the grid in one step.
        void Set(int col, UIElement el) { Grid.SetColumn(el, col); g.Children.Add(el); }

        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });    // time
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // title
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });     // source
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });     // duration

        Set(0, new System.Windows.Controls.TextBlock
        {
            Text = entry.Timestamp.ToString("HH:mm"),
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x80)),
        });
        Set(1, new System.Windows.Controls.TextBlock
        {
            Text = entry.Title, FontSize = 11, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var srcBadge = new Border
        {
            CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1),
            Background = new SolidColorBrush(Color.FromArgb(0x3C, 0x7C, 0x3A, 0xED)),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = entry.Source, FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(0xA7, 0x8B, 0xFA)),
            },
        };
        Set(2, srcBadge);
        Set(3, new System.Windows.Controls.TextBlock
        {
            Text = entry.Duration, FontSize = 10, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x80)),
        });
        return g;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // AUX PLAYER
    // ──────────────────────────────────────────────────────────────────────────

    private void BtnAuxAdd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Agregar a Aux Player",
            Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog() != true) return;
        // Sends every selected file to the service; the queue redraws when the service raises
        // QueueChanged.
        AuxPlayerService.Instance.AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// Rebuilds every row from scratch, because each row captures its position for remove and play
    /// actions and those positions shift when the queue changes.
    /// </summary>
    private void RenderAuxQueue()
    {
        AuxQueueList.Children.Clear();
        var queue = AuxPlayerService.Instance.Queue;
        for (int i = 0; i < queue.Count; i++)
            AuxQueueList.Children.Add(BuildAuxRow(i, queue[i]));
    }

    private Border BuildAuxRow(int index, AuxQueueItem item)
    {
        // The current item is highlighted with a tinted background, a "▶ " prefix and bold purple
        // text.
        bool isCurrent = AuxPlayerService.Instance.CurrentIndex == index;
        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(isCurrent ? Color.FromArgb(0x3C, 0x7C, 0x3A, 0xED) : Color.FromArgb(0, 0, 0, 0)),
            Cursor = Cursors.Hand,
        };

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        var titleLabel = new System.Windows.Controls.TextBlock
        {
            Text = (isCurrent ? "▶ " : "") + item.Title,
            FontSize = 11, FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal,
            Foreground = isCurrent ? new SolidColorBrush(Color.FromRgb(0xA7, 0x8B, 0xFA)) : Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var durLabel = new System.Windows.Controls.TextBlock
        {
            Text = $"{(int)item.Duration.TotalMinutes}:{item.Duration.Seconds:00}",
            FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x80)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var removeBtn = new System.Windows.Controls.TextBlock
        {
            Text = "✕", FontSize = 11, Cursor = Cursors.Hand,
            Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x80)),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Setting Handled keeps this click from also reaching the row's handler, so a double-click
        // on ✕ does not start playback of that row.
        removeBtn.MouseLeftButtonDown += (_, e) =>
        {
            AuxPlayerService.Instance.RemoveAt(index);
            e.Handled = true;
        };

        Grid.SetColumn(titleLabel, 0); Grid.SetColumn(durLabel, 1); Grid.SetColumn(removeBtn, 2);
        g.Children.Add(titleLabel); g.Children.Add(durLabel); g.Children.Add(removeBtn);
        row.Child = g;

        row.MouseLeftButtonDown += (_, e) =>
        {
            // Only a double-click plays the item; a single click does nothing.
            if (e.ClickCount == 2) AuxPlayerService.Instance.PlayAt(index);
        };

        return row;
    }

    private void OnAuxQueueChanged() => Dispatcher.InvokeAsync(RenderAuxQueue);

    private void OnAuxTrackChanged(int? idx)
    {
        Dispatcher.InvokeAsync(() =>
        {
            RenderAuxQueue();
            // A null index or one at or past the queue length shows "Sin reproducir" instead of a
            // title.
            TxtAuxNowPlaying.Text = idx.HasValue && idx.Value < AuxPlayerService.Instance.Queue.Count
                ? AuxPlayerService.Instance.Queue[idx.Value].Title : "Sin reproducir";
        });
    }

    private void OnAuxPlaybackStateChanged(bool playing)
        => Dispatcher.InvokeAsync(RefreshAuxTransport);

    private void RefreshAuxTransport()
        => BtnAuxPlayPause.Content = AuxPlayerService.Instance.IsPlaying ? "⏸" : "▶";

    private void BtnAuxPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (AuxPlayerService.Instance.IsPlaying) AuxPlayerService.Instance.Pause();
        else AuxPlayerService.Instance.Play();
        // The button is redrawn right away rather than waiting for PlaybackStateChanged.
        RefreshAuxTransport();
    }

    private void BtnAuxStop_Click(object sender, RoutedEventArgs e)
    {
        AuxPlayerService.Instance.Stop(); RefreshAuxTransport();
    }

    private void BtnAuxNext_Click(object sender, RoutedEventArgs e)
        => AuxPlayerService.Instance.Next();

    private void BtnAuxPrev_Click(object sender, RoutedEventArgs e)
        => AuxPlayerService.Instance.Previous();

    private void BtnAuxRepeat_Click(object sender, RoutedEventArgs e)
    {
        var svc = AuxPlayerService.Instance;
        // Each click cycles Off → RepeatAll → RepeatOne → Off; any other value resets to Off.
        svc.RepeatMode = svc.RepeatMode switch
        {
            AuxRepeatMode.Off => AuxRepeatMode.RepeatAll,
            AuxRepeatMode.RepeatAll => AuxRepeatMode.RepeatOne,
            _ => AuxRepeatMode.Off,
        };
        // The button icon is derived from the mode that has just been set, so it always shows the
        // current mode.
        BtnAuxRepeat.Content = svc.RepeatMode switch
        {
            AuxRepeatMode.RepeatOne => "🔂",
            AuxRepeatMode.RepeatAll => "🔁",
            _ => "➡",
        };
    }

    private void SliderAuxVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        float vol = (float)(e.NewValue / 100.0);
        AuxPlayerService.Instance.Volume = vol;
        // The null check covers ValueChanged firing while the XAML is still loading, before
        // TxtAuxVol has been assigned.
        if (TxtAuxVol != null) TxtAuxVol.Text = $"{(int)e.NewValue}%";
    }
}
