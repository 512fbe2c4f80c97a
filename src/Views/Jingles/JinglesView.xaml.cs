/*
 * Runs a sixteen-pad jingle board with three banks, each holding an audio path and a display name
 * per pad. The banks are saved as JSON in the user's application-data folder and loaded in the
 * constructor before the pads are first drawn. The pad visuals are rebuilt in code for the current
 * bank whenever the bank changes or a pad is edited. Mouse clicks, the context menu and keyboard
 * hotkeys all end in PlayPad, which reads the pad's mode from JinglesCommercialsService and hands
 * playback to RadioEngineService. Edits follow one order: change the arrays, redraw the pad,
 * update the assigned count, then save.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StreamBoss.Services;
using StreamBoss.Views.RadioDJ;

namespace StreamBoss.Views.Jingles;

public partial class JinglesView : UserControl
{
    // ── State ─────────────────────────────────────────────────────────────────

    private const int PadCount = 16;
    /// <summary>
    /// BankCount and PadCount size both jagged arrays. HotKeys and KeyLabels are indexed directly
    /// by pad index, so each must keep PadCount entries, while PadColors is read modulo its length.
    /// </summary>
    private const int BankCount = 3;

    /// <summary>
    /// Resolves to a StreamBoss folder under the roaming application-data folder, and SaveToDisk
    /// creates that folder if it is missing.
    /// </summary>
    private static readonly string PersistPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "jingles.json");

    // Each pad holds a file path per bank (empty = unassigned)
    private readonly string[][] _padFiles = new string[BankCount][];   // [bank][padIdx]
    /// <summary>
    /// Parallels _padFiles index for index. A pad counts as assigned only by its file entry, and
    /// the name is shown only when that entry is set.
    /// </summary>
    private readonly string[][] _padNames = new string[BankCount][];   // display names
    /// <summary>
    /// Holds the bank index from 0 to BankCount-1, taken from ComboBanco.SelectedIndex. Every read
    /// or write of the pad arrays goes through this index.
    /// </summary>
    private int _currentBank;

    /// <summary>
    /// Holds the Borders of the bank currently on screen. BuildPads overwrites every slot, and
    /// RefreshPadContent(idx) and FlashPad read from here.
    /// </summary>
    private readonly Border[] _padBorders = new Border[PadCount];

    // Default hotkeys (Q-W-E-R, A-S-D-F, Z-X-C-V, 1-4)
    private static readonly Key[] HotKeys = new[]
    {
        Key.Q,  Key.W,  Key.E,  Key.R,
        Key.A,  Key.S,  Key.D,  Key.F,
        Key.Z,  Key.X,  Key.C,  Key.V,
        Key.D1, Key.D2, Key.D3, Key.D4
    };

    private static readonly string[] KeyLabels = new[]
    {
        "Q","W","E","R",
        "A","S","D","F",
        "Z","X","C","V",
        "1","2","3","4"
    };

    private static readonly Color[] PadColors = new[]
    {
        Color.FromRgb(124, 58, 237),  Color.FromRgb(91, 33, 182),  Color.FromRgb(147, 51, 234),  Color.FromRgb(109, 40, 217),
        Color.FromRgb(249, 115, 22),  Color.FromRgb(234, 88, 12),  Color.FromRgb(194, 65, 12),   Color.FromRgb(249, 115, 22),
        Color.FromRgb(34, 197, 94),   Color.FromRgb(22, 163, 74),  Color.FromRgb(21, 128, 61),   Color.FromRgb(34, 197, 94),
        Color.FromRgb(6, 182, 212),   Color.FromRgb(8, 145, 178),  Color.FromRgb(59, 130, 246),  Color.FromRgb(37, 99, 235)
    };

    // ── Constructor ───────────────────────────────────────────────────────────

    public JinglesView()
    {
        // Initialize banks
        for (int b = 0; b < BankCount; b++)
        {
            // The inner arrays must exist before LoadFromDisk, which writes into them. Pads it
            // does not fill stay null and count as empty.
            _padFiles[b] = new string[PadCount];
            _padNames[b] = new string[PadCount];
        }

        // InitializeComponent must run first because PadGrid and TxtPadsStatus come from the XAML.
        // Loading before building makes the first draw show the saved pads.
        InitializeComponent();
        LoadFromDisk();
        BuildPads();
        UpdateStatusBadge();

        // Focusing the control on load lets its own KeyDown handler receive the hotkeys without a
        // click first.
        Loaded += (_, _) => Focus();
        KeyDown += JinglesView_KeyDown;
        // Nothing here stops playback or saves on unload; state is saved after each edit instead.
        Unloaded += (_, _) => { /* keep audio running */ };
    }

    // ── Persistence ───────────────────────────────────────────────────────────

    private void SaveToDisk()
    {
        // Any I/O or serialization failure is logged as a warning and swallowed, so in-memory pads
        // stay intact even if the file is left stale.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PersistPath)!);
            // ToArray copies each bank row, so the serialized object does not share arrays with
            // the live state.
            var data = new PersistData
            {
                Banks = _padFiles.Select(b => b.ToArray()).ToArray(),
                Names = _padNames.Select(b => b.ToArray()).ToArray()
            };
            File.WriteAllText(PersistPath,
                System.Text.Json.JsonSerializer.Serialize(data,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "JinglesView: fallo guardando {Path}", PersistPath); }
    }

    /// <summary>
    /// A missing file or a null deserialization result leaves every pad empty. Math.Min ignores
    /// banks or pads beyond the constants, and shorter saved data leaves the remaining pads empty.
    /// </summary>
    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(PersistPath)) return;
            var json = File.ReadAllText(PersistPath);
            var data = System.Text.Json.JsonSerializer.Deserialize<PersistData>(json);
            if (data == null) return;
            for (int b = 0; b < Math.Min(data.Banks.Length, BankCount); b++)
            {
                for (int p = 0; p < Math.Min(data.Banks[b].Length, PadCount); p++)
                {
                    var path = data.Banks[b][p];
                    // Saved paths whose file no longer exists are dropped here, so the next
                    // SaveToDisk writes null for those pads.
                    if (path != null && File.Exists(path))
                    {
                        _padFiles[b][p] = path;
                        // Falls back to the file name without extension when Names has no entry at
                        // that position. For example, if Names covers only bank 0, a bank 2 path
                        // ending in Intro.mp3 shows as "Intro".
                        _padNames[b][p] = data.Names.Length > b && data.Names[b].Length > p
                            ? data.Names[b][p]
                            : Path.GetFileNameWithoutExtension(path);
                    }
                }
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "JinglesView: fallo cargando {Path}", PersistPath); }
    }

    // ── Build Pads ────────────────────────────────────────────────────────────

    private void BuildPads()
    {
        // All Borders are discarded and rebuilt, and each _padBorders slot is replaced with the
        // new Border.
        PadGrid.Children.Clear();
        for (int i = 0; i < PadCount; i++)
        {
            var pad = BuildPad(i);
            _padBorders[i] = pad;
            PadGrid.Children.Add(pad);
        }
    }

    /// <summary>
    /// Each handler captures idx and marks the event handled, so the click does not bubble to
    /// parent elements.
    /// </summary>
    private Border BuildPad(int idx)
    {
        var pad = new Border
        {
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1.5),
            Tag = idx
        };

        // Draws through the overload that takes the Border, because _padBorders[idx] is not set
        // until BuildPads stores the return value.
        RefreshPadContent(idx, pad);

        pad.MouseLeftButtonDown += (_, e) => { OnPadClick(idx); e.Handled = true; };
        pad.MouseRightButtonDown += (_, e) => { ShowPadMenu(idx, pad); e.Handled = true; };

        return pad;
    }

    /// <summary>
    /// Used after edits to redraw an existing pad. The null check in the other overload covers a
    /// slot that has not been built yet.
    /// </summary>
    private void RefreshPadContent(int idx) => RefreshPadContent(idx, _padBorders[idx]);

    private void RefreshPadContent(int idx, Border pad)
    {
        if (pad == null) return;

        // hasFile selects the icon, text and border strength. The schedule service is queried only
        // for assigned pads.
        bool hasFile = !string.IsNullOrEmpty(_padFiles[_currentBank][idx]);
        var name = _padNames[_currentBank][idx];
        // With sixteen colors and sixteen pads, each pad gets its own entry; the modulo only
        // matters if PadCount grows.
        var color = PadColors[idx % PadColors.Length];

        // Check if this jingle has a schedule
        var sched = hasFile
            ? JinglesCommercialsService.Instance.GetSchedule(_padFiles[_currentBank][idx])
            : null;
        bool hasSchedule = sched?.ScheduleType != JingleScheduleType.None;

        // The fill always uses the pad color at alpha 40. The border uses a fixed lavender at
        // alpha 220 when a schedule is active, the pad color at 140 when assigned, and 50
        // otherwise.
        pad.Background = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B));
        pad.BorderBrush = new SolidColorBrush(hasFile
            ? (hasSchedule ? Color.FromArgb(220, 167, 139, 250) : Color.FromArgb(140, color.R, color.G, color.B))
            : Color.FromArgb(50, color.R, color.G, color.B));
        pad.BorderThickness = new Thickness(hasSchedule ? 2 : 1.5);

        // Row 0 is star-sized and takes the free height. Rows 1 to 3 size to the bar, the name and
        // the hotkey label.
        var inner = new Grid();
        inner.RowDefinitions.Add(new RowDefinition());
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Header: key + schedule badge
        var headerGrid = new Grid { VerticalAlignment = VerticalAlignment.Top };
        // Column 0 holds the key badge, the star column pushes the schedule badge to the right
        // edge, and column 2 holds that badge.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var keyBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2, 5, 2),
            Background = new SolidColorBrush(Color.FromArgb(80, color.R, color.G, color.B))
        };
        // Shows the 1-based pad number, while the bottom label shows the hotkey. For example,
        // index 12 shows "13" here and "[ 1 ]" below.
        keyBadge.Child = new TextBlock
        {
            Text = $"{idx + 1}",
            Foreground = new SolidColorBrush(color),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas")
        };
        Grid.SetColumn(keyBadge, 0);
        headerGrid.Children.Add(keyBadge);

        // Requires both a non-None type and a non-null schedule, so pads with no file, whose sched
        // is null, never get a badge.
        if (hasSchedule && sched != null)
        {
            // EveryNSongs gets a note suffix and any other type gets "m". For example,
            // EveryNMinutes with value 5 gives "⏱ c/5m".
            var schedLabel = sched.ScheduleType == JingleScheduleType.EveryNSongs
                ? $"⏱ c/{sched.ScheduleValue}🎵"
                : $"⏱ c/{sched.ScheduleValue}m";
            var schedBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2),
                Background = new SolidColorBrush(Color.FromArgb(60, 167, 139, 250))
            };
            schedBadge.Child = new TextBlock
            {
                Text = schedLabel,
                Foreground = new SolidColorBrush(Color.FromRgb(167, 139, 250)),
                FontSize = 9,
                FontWeight = FontWeights.Bold
            };
            Grid.SetColumn(schedBadge, 2);
            headerGrid.Children.Add(schedBadge);
        }
        // The header and the icon share row 0. The header is top-aligned and the icon is centered,
        // so they overlap in the same cell.
        Grid.SetRow(headerGrid, 0);
        inner.Children.Add(headerGrid);

        var iconTb = new TextBlock
        {
            Text = hasFile ? "▶" : "+",
            FontSize = hasFile ? 26 : 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8),
            Foreground = hasFile
                ? new SolidColorBrush(color)
                : new SolidColorBrush(Color.FromArgb(80, 150, 150, 200))
        };
        Grid.SetRow(iconTb, 0);
        inner.Children.Add(iconTb);

        // A 3-pixel bar in the pad color in row 1, starting at 0 of 100.
        var nameLabel = new ProgressBar
        {
            Height = 3,
            Value = 0,
            Maximum = 100,
            Foreground = new SolidColorBrush(color),
            Background = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B)),
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetRow(nameLabel, 1);
        inner.Children.Add(nameLabel);

        // Empty pads show a placeholder in small dimmed text. Long names are cut with an ellipsis
        // instead of wrapping.
        var hdr = new TextBlock
        {
            Text = hasFile ? name : "(Vacío — clic para asignar)",
            Foreground = hasFile
                ? Brushes.White
                : new SolidColorBrush(Color.FromArgb(80, 150, 150, 200)),
            FontSize = hasFile ? 12 : 10,
            FontWeight = hasFile ? FontWeights.SemiBold : FontWeights.Normal,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 4)
        };
        Grid.SetRow(hdr, 2);
        inner.Children.Add(hdr);

        var hotkeyLabel = new TextBlock
        {
            Text = $"[ {KeyLabels[idx]} ]",
            Foreground = new SolidColorBrush(Color.FromArgb(100, color.R, color.G, color.B)),
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            FontFamily = new FontFamily("Consolas")
        };
        Grid.SetRow(hotkeyLabel, 3);
        inner.Children.Add(hotkeyLabel);

        // Replacing Child discards the previous visual tree, so every refresh rebuilds the whole
        // pad face.
        pad.Child = inner;
    }

    // ── Pad interactions ──────────────────────────────────────────────────────

    private void OnPadClick(int idx)
    {
        // A left click assigns an empty pad and plays an assigned one. Reassigning an assigned pad
        // goes through the context menu.
        if (string.IsNullOrEmpty(_padFiles[_currentBank][idx]))
            AssignPad(idx);
        else
            PlayPad(idx);
    }

    private void AssignPad(int idx)
    {
        var dlg = new OpenFileDialog
        {
            Title = $"Asignar audio al Pad {idx + 1} — Banco {_currentBank + 1}",
            Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
        };
        // Cancelling the dialog leaves the pad untouched; ShowDialog returns a nullable bool,
        // hence the comparison with true.
        if (dlg.ShowDialog() != true) return;
        _padFiles[_currentBank][idx] = dlg.FileName;
        _padNames[_currentBank][idx] = Path.GetFileNameWithoutExtension(dlg.FileName);
        RefreshPadContent(idx);
        UpdateStatusBadge();
        // Saves before the service reload and before opening the config dialog, which looks up the
        // new path through GetSchedule.
        SaveToDisk();
        // Auto-open schedule config so user doesn't need to right-click
        JinglesCommercialsService.Instance.Reload();
        ShowPadConfig(idx);
    }

    /// <summary>
    /// The menu is rebuilt on every right-click. Only "assign" stays enabled on an empty pad, and
    /// each item reads _currentBank when clicked.
    /// </summary>
    private void ShowPadMenu(int idx, Border pad)
    {
        var hasFile = !string.IsNullOrEmpty(_padFiles[_currentBank][idx]);
        var ctx = new ContextMenu();
        ctx.Background = new SolidColorBrush(Color.FromRgb(20, 18, 40));

        var playItem = new MenuItem
        {
            Header = "▶  Reproducir",
            IsEnabled = hasFile,
            Foreground = Brushes.White,
            FontSize = 12
        };
        playItem.Click += (_, _) => PlayPad(idx);

        var cfgItem = new MenuItem
        {
            Header = "⚙  Configurar intervalo",
            IsEnabled = hasFile,
            Foreground = new SolidColorBrush(Color.FromRgb(167, 139, 250)),
            FontSize = 12
        };
        cfgItem.Click += (_, _) => ShowPadConfig(idx);

        var renameItem = new MenuItem
        {
            Header = "✏  Renombrar",
            IsEnabled = hasFile,
            Foreground = Brushes.White,
            FontSize = 12
        };
        renameItem.Click += (_, _) => RenamePad(idx);

        var assignItem = new MenuItem
        {
            Header = "📂  Asignar archivo",
            Foreground = Brushes.White,
            FontSize = 12
        };
        assignItem.Click += (_, _) => AssignPad(idx);

        var clearItem = new MenuItem
        {
            Header = "🗑  Quitar del pad",
            IsEnabled = hasFile,
            Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
            FontSize = 12
        };
        clearItem.Click += (_, _) => ClearPad(idx);

        ctx.Items.Add(playItem);
        ctx.Items.Add(cfgItem);
        ctx.Items.Add(renameItem);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(assignItem);
        ctx.Items.Add(new Separator());
        ctx.Items.Add(clearItem);
        ctx.PlacementTarget = pad;
        ctx.IsOpen = true;
    }

    private void RenamePad(int idx)
    {
        var current = _padNames[_currentBank][idx];
        // The name dialog from the RadioDJ views is reused, with the current name as its start
        // value. Cancelling, or entering only whitespace after trimming, keeps the old name.
        var dlg = new NombreListaDialog("Renombrar jingle", current) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        var name = dlg.NombreLista?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        _padNames[_currentBank][idx] = name;
        RefreshPadContent(idx);
        // The status badge is not updated here because renaming does not change which pads are
        // assigned.
        SaveToDisk();
    }

    // ── Per-jingle schedule config ─────────────────────────────────────────────
    private void ShowPadConfig(int idx)
    {
        // Schedules are read and written by file path, not by pad index or bank.
        var path = _padFiles[_currentBank][idx];
        if (string.IsNullOrEmpty(path)) return;

        var info = JinglesCommercialsService.Instance.GetSchedule(path);

        var dlg = new Window
        {
            Title = "Configurar jingle — " + _padNames[_currentBank][idx],
            Width = 400, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(13, 13, 30)),
            Foreground = Brushes.White,
            Owner = Window.GetWindow(this)
        };

        var panel = new StackPanel { Margin = new Thickness(24) };

        // The local helper appends a gray caption to the panel, with a bottom margin of 8 unless a
        // value is passed.
        void Label(string t, double mb = 8)
            => panel.Children.Add(new TextBlock
            {
                Text = t, Foreground = Brushes.Gray,
                FontSize = 11, Margin = new Thickness(0, 0, 0, mb)
            });

        // ── Mode ────────────────────────────────────────────────────────────
        Label("MODO DE REPRODUCCIÓN");

        // Use the already-computed `info` to pre-select the correct radio button.
        var rbDuck = new RadioButton
        {
            Content    = "🔉  Duck  — bajar el volumen de los decks mientras suena el jingle",
            IsChecked  = info.Mode == JingleMode.Duck,
            Foreground = Brushes.White,
            Margin     = new Thickness(0, 0, 0, 6)
        };
        var rbSolo = new RadioButton
        {
            Content    = "⏸  Solo  — pausar los decks completamente mientras suena el jingle",
            IsChecked  = info.Mode == JingleMode.Solo,
            Foreground = Brushes.White,
            Margin     = new Thickness(0, 0, 0, 20)
        };
        panel.Children.Add(rbDuck);
        panel.Children.Add(rbSolo);

        // ── Schedule ────────────────────────────────────────────────────────
        Label("PROGRAMACIÓN AUTOMÁTICA");

        var rbNone = new RadioButton
        {
            Content   = "Sin programación automática  (solo manual)",
            IsChecked = info.ScheduleType == JingleScheduleType.None,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6)
        };
        var rbSongs = new RadioButton
        {
            Content   = "Reproducir cada  N  canciones del AutoDJ",
            IsChecked = info.ScheduleType == JingleScheduleType.EveryNSongs,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6)
        };
        var rbMins = new RadioButton
        {
            Content   = "Reproducir cada  N  minutos",
            IsChecked = info.ScheduleType == JingleScheduleType.EveryNMinutes,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(rbNone);
        panel.Children.Add(rbSongs);
        panel.Children.Add(rbMins);

        // N value
        var nRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 24)
        };
        nRow.Children.Add(new TextBlock
        {
            Text = "N = ", Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 14
        });
        // Pre-filled with the stored value as text; it is checked only when Save is clicked.
        var txtN = new TextBox
        {
            Text = info.ScheduleValue.ToString(),
            Width = 64,
            Padding = new Thickness(8, 5, 8, 5),
            FontSize = 14
        };
        nRow.Children.Add(txtN);
        nRow.Children.Add(new TextBlock
        {
            Text = "  (canciones o minutos — se activa cuando AutoDJ lleva ese conteo)",
            Foreground = Brushes.Gray, FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(nRow);

        // ── Buttons ──────────────────────────────────────────────────────────
        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var btnCancel = new Button
        {
            Content = "Cancelar",
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 8, 0)
        };
        var btnSave = new Button
        {
            Content = "Guardar configuración",
            Padding = new Thickness(14, 8, 14, 8),
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        btns.Children.Add(btnCancel);
        btns.Children.Add(btnSave);
        panel.Children.Add(btns);

        dlg.Content = panel;

        btnCancel.Click += (_, _) => dlg.Close();

        btnSave.Click += (_, _) =>
        {
            // Rejects non-integers and values below 1 and keeps the dialog open. For example, "0"
            // and "abc" are refused, while " 5 " becomes 5 after trimming.
            if (!int.TryParse(txtN.Text.Trim(), out int n) || n < 1)
            {
                MessageBox.Show("Escribe un número mayor que 0 en el campo N.");
                return;
            }
            // Mode is Duck only when rbDuck is checked and Solo otherwise. The schedule type falls
            // through to EveryNMinutes when neither None nor Songs is checked.
            var newInfo = new JingleScheduleInfo
            {
                Mode          = rbDuck.IsChecked == true ? JingleMode.Duck : JingleMode.Solo,
                ScheduleType  = rbNone.IsChecked  == true ? JingleScheduleType.None
                              : rbSongs.IsChecked == true ? JingleScheduleType.EveryNSongs
                              :                             JingleScheduleType.EveryNMinutes,
                ScheduleValue = n
            };
            // The schedule is stored before the window closes. Cancel skips this line, so closing
            // without saving changes nothing.
            JinglesCommercialsService.Instance.SetSchedule(path, newInfo);
            dlg.Close();
            // Refresh pad badge AFTER the window is gone — user sees it update as feedback
            RefreshPadContent(idx);
        };

        // Modal, so ShowPadConfig returns only after Save or Cancel closes the window.
        dlg.ShowDialog();
    }

    private void ClearPad(int idx)
    {
        // Clearing an empty pad does nothing, and an assigned pad is cleared only after a Yes
        // answer.
        if (string.IsNullOrEmpty(_padFiles[_currentBank][idx])) return;
        var result = System.Windows.MessageBox.Show(
            $"¿Quitar \"{_padNames[_currentBank][idx]}\" del Pad {idx + 1}?",
            "Limpiar Pad", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        // A null file and an empty name both read as empty through IsNullOrEmpty, so the pad draws
        // as unassigned and drops out of the count.
        _padFiles[_currentBank][idx] = null;
        _padNames[_currentBank][idx] = "";
        RefreshPadContent(idx);
        UpdateStatusBadge();
        SaveToDisk();
        JinglesCommercialsService.Instance.Reload();
    }

    private void PlayPad(int idx)
    {
        var path = _padFiles[_currentBank][idx];
        // An unassigned pad, or one whose file has since disappeared, is ignored without playing
        // or flashing.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        // Resolve mode from persisted schedule
        var schedInfo = JinglesCommercialsService.Instance.GetSchedule(path);
        // The stored mode decides between Duck and Solo playback. A pad with no saved schedule
        // uses whatever mode GetSchedule returns for that path.
        Services.RadioEngineService.Instance.PlayJingle(path, schedInfo.Mode, 0.22f);
        FlashPad(idx);
    }

    /// <summary>
    /// Swaps in a translucent white fill and restores the saved brush after 120 ms. Each flash has
    /// its own timer, which stops after its first tick.
    /// </summary>
    private void FlashPad(int idx)
    {
        var pad = _padBorders[idx];
        var orig = pad.Background;
        pad.Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
        var t = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        t.Tick += (_, _) => { pad.Background = orig; t.Stop(); };
        t.Start();
    }

    // ── Keyboard ──────────────────────────────────────────────────────────────

    private void JinglesView_KeyDown(object sender, KeyEventArgs e)
    {
        // The first hotkey that matches an assigned pad plays it and marks the key handled. Keys
        // for empty pads are left unhandled. Key.D1 to D4 are the top-row digit keys.
        for (int i = 0; i < PadCount; i++)
        {
            if (e.Key == HotKeys[i] && !string.IsNullOrEmpty(_padFiles[_currentBank][i]))
            {
                PlayPad(i);
                e.Handled = true;
                break;
            }
        }
    }

    // ── Master controls ───────────────────────────────────────────────────────

    private void BtnPlayAll_Click(object sender, RoutedEventArgs e)
    {
        // Play all assigned pads simultaneously
        for (int i = 0; i < PadCount; i++)
        {
            // Plays each assigned pad of the current bank in index order, each through PlayPad, so
            // each one also flashes.
            if (!string.IsNullOrEmpty(_padFiles[_currentBank][i]))
                PlayPad(i);
        }
    }

    private void BtnStopAll_Click(object sender, RoutedEventArgs e)
    {
        // Stops both the clips and the jingle player.
        Services.RadioEngineService.Instance.StopAllClips();
        Services.RadioEngineService.Instance.StopJingle();
    }

    private void SliderMasterVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Divides the slider value by 100, so 50 sets volume 0.5 and the label shows "50%".
        float vol = (float)(e.NewValue / 100.0);
        Services.RadioEngineService.Instance.JinglePlayer.Volume = vol;
        // ValueChanged can fire while InitializeComponent is still creating later named elements,
        // so the label may be null at that moment.
        if (TxtMasterVol != null)
            TxtMasterVol.Text = $"{(int)e.NewValue}%";
    }

    private void ComboBanco_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes before the control has loaded are ignored, so _currentBank keeps its
        // value until then.
        if (!IsLoaded) return;
        _currentBank = ComboBanco.SelectedIndex;
        // Every pad face depends on _currentBank, so the whole grid is rebuilt for the new bank.
        BuildPads();
        UpdateStatusBadge();
    }

    private void UpdateStatusBadge()
    {
        if (TxtPadsStatus == null) return;
        // Counts the assigned pads of the current bank only. For example, three assigned pads give
        // "Pads: 3/16 asignados".
        int count = _padFiles[_currentBank].Count(p => !string.IsNullOrEmpty(p));
        TxtPadsStatus.Text = $"Pads: {count}/{PadCount} asignados";
    }
}
