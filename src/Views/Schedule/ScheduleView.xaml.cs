/*
 * Displays and runs a daily broadcast timetable with two lanes, TV and radio. Program blocks are
 * loaded from a JSON file in the user's application-data folder, drawn on two canvases, and edited
 * through a modal dialog that is built in code. Each change is saved, redrawn and re-applied in
 * that order. A 30-second timer moves a current-time marker and calls CheckAndApplySchedule. That
 * method compares the block active now on each channel with the one from its previous run, and
 * acts only when it changes: it takes over the radio engine or tells the app state about TV. When
 * radio control is handed back, the deck and AutoDJ state saved before the block are restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace StreamBoss.Views.Schedule;

public partial class ScheduleView : UserControl
{
    /// <summary>
    /// The visible range runs from 8:00 to 23:00 at 80 pixels per hour, so each canvas is 15 × 80 =
    /// 1200 pixels wide.
    /// </summary>
    private const int HourStart = 8;
    private const int HourEnd = 23;
    private const double PixelsPerHour = 80;

    /// <summary>
    /// Both loading and saving use this path, which resolves to StreamBoss\schedule.json under the
    /// roaming application-data folder.
    /// </summary>
    private static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "schedule.json");

    /// <summary>
    /// Monday comes first, so this order sets the left-to-right order of the day toggles in the
    /// dialog.
    /// </summary>
    private static readonly (DayOfWeek Day, string Label)[] DayChoices =
    {
        (DayOfWeek.Monday, "L"), (DayOfWeek.Tuesday, "M"), (DayOfWeek.Wednesday, "X"),
        (DayOfWeek.Thursday, "J"), (DayOfWeek.Friday, "V"), (DayOfWeek.Saturday, "S"),
        (DayOfWeek.Sunday, "D")
    };

    /// <summary>
    /// List order matters: when blocks on one channel overlap, CheckAndApplySchedule activates the
    /// first match in this list.
    /// </summary>
    private readonly List<ProgramBlock> _programs = new();
    /// <summary>
    /// The block IDs found active by the previous CheckAndApplySchedule run. Only a change in these
    /// IDs triggers any action.
    /// </summary>
    private string? _prevActiveRadioBlockId;
    private string? _prevActiveTvBlockId;
    /// <summary>
    /// These fields hold a snapshot of the radio engine taken when scheduled control begins, so it
    /// can be restored when no radio block is active any more.
    /// </summary>
    private bool _schedAutodjWasEnabled;
    private bool _schedDeckAWasPlaying;
    private bool _schedDeckBWasPlaying;
    private string _schedDeckAPath = "";
    private TimeSpan _schedDeckAPosition;
    /// <summary>
    /// This is true while Deck A holds a block's own audio instead of the user's track.
    /// </summary>
    private bool _schedBlockAudioLoaded;
    /// <summary>
    /// The day being displayed. The schedule itself is always applied against DateTime.Now,
    /// whatever day is shown here.
    /// </summary>
    private DateTime _currentDay;
    private readonly DispatcherTimer _timeLineTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// This is cleared when the user moves away from today. While it stays set, the timer moves the
    /// view forward at midnight.
    /// </summary>
    private bool _followingToday = true;
    /// <summary>
    /// Once set, SaveToDisk refuses to write for the rest of this instance's life, so a file that
    /// could not be read is not overwritten by a partial list.
    /// </summary>
    private bool _loadFailed;

    public ScheduleView()
    {
        InitializeComponent();
        // Loading happens before the first DrawBlocks so the initial render shows the saved
        // blocks.
        _currentDay = DateTime.Today;
        TxtCurrentDate.Text = _currentDay.ToString("dddd, d MMM yyyy", new CultureInfo("es-CO"));
        BuildTimeRuler();
        LoadFromDisk();
        DrawBlocks();

        _timeLineTimer.Tick += (_, _) =>
        {
            // This handles the change of day at midnight, but only when the user has not moved to
            // another day.
            if (_followingToday && _currentDay != DateTime.Today)
            {
                _currentDay = DateTime.Today;
                TxtCurrentDate.Text = _currentDay.ToString("dddd, d MMM yyyy", new CultureInfo("es-CO"));
                DrawBlocks();
            }
            DrawTimeLine();
            CheckAndApplySchedule();
        };
        // The marker is drawn and the schedule applied straight away as well, so the first update
        // does not wait 30 seconds for a tick.
        _timeLineTimer.Start();
        DrawTimeLine();
        CheckAndApplySchedule();
    }

    private void BuildTimeRuler()
    {
        TimeRuler.Children.Clear();
        Brush mutedText = Application.Current.TryFindResource("BrTextMuted") as Brush ?? Brushes.Gray;
        // Both ends are inclusive, so the ruler gets 16 labels, from 08:00 to 23:00.
        for (int h = HourStart; h <= HourEnd; h++)
        {
            TimeRuler.Children.Add(new TextBlock
            {
                Text = $"{h:D2}:00",
                Foreground = mutedText,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
        }
    }

    private void DrawTimeLine()
    {
        // The marker is shown only when the displayed day is today. Outside the visible hours
        // nothing is redrawn, and any old marker stays where it was.
        if (_currentDay != DateTime.Today)
            return;

        DateTime now = DateTime.Now;
        // The hour is a fraction, for example 14:30:00 gives 14.5, and x = (14.5 − 8) × 80 = 520.
        double hour = now.Hour + now.Minute / 60.0 + now.Second / 3600.0;
        if (hour < HourStart || hour > HourEnd)
            return;
        double x = (hour - HourStart) * PixelsPerHour;

        SetTimeLine(TvCanvas, x);
        SetTimeLine(RadioCanvas, x);
    }

    private static void SetTimeLine(Canvas canvas, double x)
    {
        // The earlier marker is found by its "timeline" tag and removed, so the ticks every 30
        // seconds do not pile up lines.
        Line? existing = canvas.Children.OfType<Line>().FirstOrDefault(l => l.Tag?.ToString() == "timeline");
        if (existing != null)
            canvas.Children.Remove(existing);

        // The line's height reuses PixelsPerHour (80), which covers a block placed at top 6 with
        // height 68.
        var line = new Line
        {
            X1 = x, X2 = x,
            Y1 = 0, Y2 = PixelsPerHour,
            Stroke = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
            StrokeThickness = 2,
            Tag = "timeline"
        };
        canvas.Children.Add(line);
    }

    // ---------- Persistencia ----------

    private void SaveToDisk()
    {
        // After a failed load, changes stay in memory only, and the refusal is logged instead.
        if (_loadFailed)
        {
            Serilog.Log.Warning("ScheduleView: no se guarda {Path} porque no se pudo cargar", DataPath);
            return;
        }
        try
        {
            // This creates the StreamBoss folder on the first save. Write errors are logged and
            // swallowed, so the UI carries on.
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
            File.WriteAllText(DataPath, JsonSerializer.Serialize(_programs, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "ScheduleView: fallo guardando {Path}", DataPath);
        }
    }

    private void LoadFromDisk()
    {
        try
        {
            // A missing file is a normal first run: the list stays empty and saving remains
            // allowed.
            if (!File.Exists(DataPath)) return;
            var loaded = JsonSerializer.Deserialize<List<ProgramBlock>>(File.ReadAllText(DataPath));
            // Deserialize returns null for a JSON "null" literal, so this check keeps the list
            // empty in that case.
            if (loaded != null) _programs.AddRange(loaded);
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            Serilog.Log.Warning(ex, "ScheduleView: fallo cargando {Path}", DataPath);
        }
    }

    // ---------- Render ----------

    private void DrawBlocks()
    {
        // Clearing removes the time marker too, so it is redrawn first. Because it goes in first,
        // the blocks added afterwards are drawn over it.
        TvCanvas.Children.Clear();
        RadioCanvas.Children.Clear();

        DrawTimeLine();

        double totalWidth = (HourEnd - HourStart) * PixelsPerHour;
        TvCanvas.Width = totalWidth;
        RadioCanvas.Width = totalWidth;

        foreach (var p in _programs.Where(p => p.AppliesToDay(_currentDay.DayOfWeek)))
        {
            // For example, a block from 10:30 to 12:00 gets left = (10.5 − 8) × 80 = 200 and width
            // = 1.5 × 80 − 4 = 116. The 4 pixels leave a gap, and the width is never less than 20.
            double left = (p.Start.TotalHours - HourStart) * PixelsPerHour;
            double width = Math.Max(p.DurationHours * PixelsPerHour - 4, 20);

            // Any channel value other than "TV" is drawn in the radio lane.
            Canvas target = p.Channel == "TV" ? TvCanvas : RadioCanvas;

            var block = BuildBlock(p, width);
            Canvas.SetLeft(block, left);
            Canvas.SetTop(block, 6);
            target.Children.Add(block);
        }
    }

    /// <summary>
    /// The block's Tag holds its ProgramBlock. The fill, border and text use the same parsed color
    /// at different alpha levels.
    /// </summary>
    private Border BuildBlock(ProgramBlock p, double width)
    {
        Color baseColor = ParseColor(p.Color);

        var border = new Border
        {
            Width = width,
            Height = 68,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6),
            Cursor = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(80, baseColor.R, baseColor.G, baseColor.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, baseColor.R, baseColor.G, baseColor.B)),
            BorderThickness = new Thickness(1),
            Tag = p
        };

        // The file name of the content path is added only when a path is set. The same condition
        // adds the note marker to the title.
        border.ToolTip = $"{p.Title}  {p.Start:hh\\:mm}–{p.End:hh\\:mm}  ·  {p.DaysDisplay}\n{p.Description}" +
            (string.IsNullOrEmpty(p.ContentPath) ? "" : $"\n🎵 {Path.GetFileName(p.ContentPath)}") +
            "\n\n(Clic para editar · Clic derecho para eliminar)";

        var stack = new StackPanel();
        string titleWithContent = p.Title + (string.IsNullOrEmpty(p.ContentPath) ? "" : "  🎵");
        stack.Children.Add(new TextBlock
        {
            Text = titleWithContent,
            Foreground = new SolidColorBrush(baseColor),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"{p.Start:hh\\:mm} – {p.End:hh\\:mm}",
            Foreground = new SolidColorBrush(Color.FromArgb(180, baseColor.R, baseColor.G, baseColor.B)),
            FontSize = 10
        });
        if (!string.IsNullOrEmpty(p.Description))
        {
            stack.Children.Add(new TextBlock
            {
                Text = p.Description,
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(120, baseColor.R, baseColor.G, baseColor.B)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        border.Child = stack;

        // Right-click deletes after a confirmation. The schedule is re-applied so that a deleted
        // block that was running gives up control. Setting Handled stops the click from reaching
        // parent elements.
        border.MouseRightButtonDown += (_, e) =>
        {
            if (MessageBox.Show($"¿Eliminar \"{p.Title}\"?", "Eliminar", MessageBoxButton.YesNo, MessageBoxImage.Question)
                == MessageBoxResult.Yes)
            {
                _programs.Remove(p);
                SaveToDisk();
                DrawBlocks();
                CheckAndApplySchedule();
            }
            e.Handled = true;
        };

        border.MouseLeftButtonDown += (_, e) =>
        {
            // Left-click opens the same dialog in edit mode, preloaded with this block.
            ShowProgramDialog(p);
            e.Handled = true;
        };

        return border;
    }

    // ---------- Administración de programas ----------

    private void BtnAddProgram_Click(object sender, RoutedEventArgs e)
    {
        ShowProgramDialog(null);
    }

    /// <summary>Abre el diálogo para crear (<paramref name="editing"/>=null) o editar un bloque existente.</summary>
    private void ShowProgramDialog(ProgramBlock? editing)
    {
        bool isEdit = editing != null;

        var dlg = new Window
        {
            Title = isEdit ? "Editar Programa" : "Agregar Programa",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(13, 13, 30)),
            Foreground = Brushes.White
        };

        var panel = new StackPanel { Margin = new Thickness(24) };

        // This local helper adds a gray caption above the next control in the stacked panel.
        void Label(string text) => panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 4)
        });

        Label("Título del programa");
        var txtTitle = new TextBox { Text = editing?.Title ?? "", Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(txtTitle);

        Label("Canal");
        var comboCanal = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
        comboCanal.Items.Add(new ComboBoxItem { Content = "📺  TV", Tag = "TV" });
        comboCanal.Items.Add(new ComboBoxItem { Content = "📻  Radio", Tag = "Radio" });
        // Any channel other than "Radio", including a new block, preselects TV.
        comboCanal.SelectedIndex = editing?.Channel == "Radio" ? 1 : 0;
        panel.Children.Add(comboCanal);

        var horaGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        horaGrid.ColumnDefinitions.Add(new ColumnDefinition());
        horaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        horaGrid.ColumnDefinitions.Add(new ColumnDefinition());

        var startStack = new StackPanel();
        startStack.Children.Add(new TextBlock { Text = "Inicio (HH:mm)", Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) });
        var txtStart = new TextBox { Text = editing?.Start.ToString("hh\\:mm") ?? "08:00", Padding = new Thickness(8, 6, 8, 6) };
        startStack.Children.Add(txtStart);
        Grid.SetColumn(startStack, 0);
        horaGrid.Children.Add(startStack);

        var endStack = new StackPanel();
        endStack.Children.Add(new TextBlock { Text = "Fin (HH:mm)", Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 4) });
        var txtEnd = new TextBox { Text = editing?.End.ToString("hh\\:mm") ?? "09:00", Padding = new Thickness(8, 6, 8, 6) };
        endStack.Children.Add(txtEnd);
        Grid.SetColumn(endStack, 2);
        horaGrid.Children.Add(endStack);
        panel.Children.Add(horaGrid);

        Label("Días en que se repite");
        var daysPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var selectedDays = editing?.Days;
        bool everyDay = selectedDays == null || selectedDays.Count == 0;
        var dayToggles = new Dictionary<DayOfWeek, System.Windows.Controls.Primitives.ToggleButton>();
        foreach (var (day, label) in DayChoices)
        {
            var toggle = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = label,
                Width = 32, Height = 28,
                Margin = new Thickness(0, 0, 4, 0),
                IsChecked = everyDay || selectedDays!.Contains(day),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 53)),
                Foreground = Brushes.White
            };
            dayToggles[day] = toggle;
            daysPanel.Children.Add(toggle);
        }
        panel.Children.Add(daysPanel);

        Label("Descripción (opcional)");
        var txtDesc = new TextBox { Text = editing?.Description ?? "", Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(txtDesc);

        Label("Contenido a reproducir al iniciar este bloque (opcional)");
        var contentGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var txtContent = new TextBox { Padding = new Thickness(8, 6, 8, 6), ToolTip = "Ruta de archivo de audio (mp3/wav/ogg...) o URL de stream", Text = editing?.ContentPath ?? "" };
        Grid.SetColumn(txtContent, 0);
        contentGrid.Children.Add(txtContent);

        var btnBrowse = new Button { Content = "📂", Width = 36, Height = 32, FontSize = 14, ToolTip = "Seleccionar archivo de audio" };
        Grid.SetColumn(btnBrowse, 2);
        contentGrid.Children.Add(btnBrowse);
        panel.Children.Add(contentGrid);

        panel.Children.Add(new TextBlock
        {
            Text = "Si es Radio: al inicio del bloque se cargará y reproducirá este archivo en Deck A.\n" +
                   "Si es TV: pega la URL del canal a transmitir (rtmp://, https://, etc.) — StreamBoss TV\n" +
                   "cambiará a ese canal automáticamente al empezar el bloque.\n" +
                   "Si lo dejas vacío, el bloque solo pausa/reanuda el AutoDJ (o pausa TV sin cambiar de canal).",
            Foreground = new SolidColorBrush(Color.FromArgb(140, 160, 160, 200)),
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20)
        });

        btnBrowse.Click += (_, _) =>
        {
            var dlgOch = new OpenFileDialog
            {
                Title = "Seleccionar audio para este bloque",
                Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
            };
            if (dlgOch.ShowDialog() == true)
                txtContent.Text = dlgOch.FileName;
        };

        // Botones
        var btnStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        if (isEdit)
        {
            // This button is added to the main panel, not to btnStack, so it sits on its own row
            // above Cancel and Save.
            var btnDelete = new Button { Content = "Eliminar", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)), Foreground = Brushes.White, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
            btnDelete.Click += (_, _) =>
            {
                if (MessageBox.Show($"¿Eliminar \"{editing!.Title}\"?", "Eliminar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Removal is by reference to the block being edited, and then the same save,
                // redraw and re-apply order used elsewhere follows.
                _programs.Remove(editing);
                SaveToDisk();
                DrawBlocks();
                CheckAndApplySchedule();
                dlg.Close();
            };
            panel.Children.Add(btnDelete);
        }

        var btnCancel = new Button { Content = "Cancelar", Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 0) };
        var btnSave = new Button { Content = isEdit ? "Guardar" : "Agregar", Padding = new Thickness(14, 8, 14, 8), Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        btnStack.Children.Add(btnCancel);
        btnStack.Children.Add(btnSave);
        panel.Children.Add(btnStack);

        dlg.Content = panel;

        btnCancel.Click += (_, _) => dlg.Close();
        btnSave.Click += (_, _) =>
        {
            // The checks run in order: title, both times, end after start, then at least one day.
            // The first one that fails shows a message and leaves the dialog open.
            string title = txtTitle.Text.Trim();
            if (string.IsNullOrEmpty(title)) { MessageBox.Show("Escribe un título."); return; }

            if (!TryParseTime(txtStart.Text, out var start) || !TryParseTime(txtEnd.Text, out var end))
            {
                MessageBox.Show("Hora inválida. Usa formato HH:mm (ej. 14:30)");
                return;
            }
            if (end <= start)
            {
                MessageBox.Show("La hora de fin debe ser mayor que la de inicio.");
                return;
            }

            // If no channel is selected, the block falls back to "Radio".
            string channel = (comboCanal.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Radio";

            string contentPath = txtContent.Text.Trim();
            var daysChosen = dayToggles.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            if (daysChosen.Count == 0)
            {
                MessageBox.Show("Selecciona al menos un día.");
                return;
            }

            // Editing keeps the block's ID and color. A new block gets the first 8 hex characters
            // of a GUID.
            string id = editing?.Id ?? Guid.NewGuid().ToString("N")[..8];
            string[] palette = { "#7C3AED", "#F97316", "#22C55E", "#3B82F6", "#EC4899", "#06B6D4", "#F59E0B" };
            // The palette index cycles by list size. For example, with 9 existing programs, 9 % 7
            // = 2 selects the third entry.
            string color = editing?.Color ?? palette[_programs.Count % palette.Length];
            var candidate = new ProgramBlock(id, title, channel, start, end, color,
                txtDesc.Text.Trim(), contentPath, daysChosen);

            // The user may keep an overlap. The warning refers to the list-order rule used in
            // CheckAndApplySchedule.
            if (HasOverlap(candidate, id, out string conflictTitle) &&
                MessageBox.Show(
                    $"Este horario se cruza con \"{conflictTitle}\" en el mismo canal.\n" +
                    $"Solo uno de los dos se activará automáticamente cuando llegue la hora.\n\n¿Guardar de todas formas?",
                    "Horario superpuesto", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // When editing, the old block is removed and the candidate is appended, which moves it
            // to the end of the list. That changes which block wins an overlap.
            if (isEdit)
                _programs.Remove(editing!);
            _programs.Add(candidate);
            SaveToDisk();
            DrawBlocks();
            CheckAndApplySchedule();
            dlg.Close();
        };

        dlg.ShowDialog();
    }

    /// <summary>
    /// Only the first conflict found is reported. The block with excludeId is skipped, so an edited
    /// block is not compared against its own old copy.
    /// </summary>
    private bool HasOverlap(ProgramBlock candidate, string excludeId, out string conflictTitle)
    {
        foreach (var p in _programs)
        {
            if (p.Id == excludeId) continue;
            if (p.Channel != candidate.Channel) continue;
            if (!DaysOverlap(p.Days, candidate.Days)) continue;
            // Intervals are half-open: 09:00–10:00 and 10:00–11:00 do not overlap, because 10:00 <
            // 10:00 is false.
            if (candidate.Start < p.End && p.Start < candidate.End)
            {
                conflictTitle = p.Title;
                return true;
            }
        }
        conflictTitle = "";
        return false;
    }

    private static bool DaysOverlap(List<DayOfWeek> a, List<DayOfWeek> b)
    {
        // null/vacío = todos los días
        bool aAll = a == null || a.Count == 0, bAll = b == null || b.Count == 0;
        // An empty day list stands for every day, so it overlaps any other list.
        if (aAll || bAll) return true;
        return a.Intersect(b).Any();
    }

    // ---------- Navegación de fechas ----------

    private void BtnDiaAnterior_Click(object sender, RoutedEventArgs e)
    {
        _currentDay = _currentDay.AddDays(-1);
        // Following today resumes only when the user steps back onto today's date.
        _followingToday = _currentDay == DateTime.Today;
        TxtCurrentDate.Text = _currentDay.ToString("dddd, d MMM yyyy", new CultureInfo("es-CO"));
        DrawBlocks();
    }

    private void BtnDiaSiguiente_Click(object sender, RoutedEventArgs e)
    {
        _currentDay = _currentDay.AddDays(1);
        _followingToday = _currentDay == DateTime.Today;
        TxtCurrentDate.Text = _currentDay.ToString("dddd, d MMM yyyy", new CultureInfo("es-CO"));
        DrawBlocks();
    }

    /// <summary>
    /// Blocks are matched by start ≤ now &lt; end on today's weekday. Each channel acts only when
    /// its active block ID differs from the previous run, so repeated ticks inside one block do
    /// nothing.
    /// </summary>
    private void CheckAndApplySchedule()
    {
        DateTime now = DateTime.Now;
        TimeSpan t = now.TimeOfDay;
        DayOfWeek today = now.DayOfWeek;

        // --- Radio: activar bloque con audio o pausar AutoDJ ---
        ProgramBlock? radioBlock = _programs.FirstOrDefault(p => p.Channel == "Radio" && p.AppliesToDay(today) && t >= p.Start && t < p.End);
        string? currentRadioId = radioBlock?.Id;

        if (currentRadioId != _prevActiveRadioBlockId)
        {
            var radio = Services.RadioEngineService.Instance;

            if (currentRadioId != null)
            {
                // The snapshot is taken only on the change from no block to a block. Back-to-back
                // blocks keep the state from before the first one.
                if (_prevActiveRadioBlockId == null)
                {
                    _schedAutodjWasEnabled = radio.AutoDJ.IsEnabled;
                    _schedDeckAWasPlaying = radio.DeckA.IsPlaying;
                    _schedDeckBWasPlaying = radio.DeckB.IsPlaying;
                    _schedDeckAPath = radio.DeckA.FilePath;
                    _schedDeckAPosition = radio.DeckA.Position;
                }
                // Every block change pauses AutoDJ and both decks, including a direct change from
                // one block to another.
                radio.AutoDJ.Disable();
                if (radio.DeckA.IsPlaying) radio.DeckA.Pause();
                if (radio.DeckB.IsPlaying) radio.DeckB.Pause();

                // Si el bloque tiene un archivo de audio, lo carga y reproduce en Deck A
                string content = radioBlock!.ContentPath;
                // A path that is empty or missing on disk is skipped, so the block only pauses
                // playback.
                if (!string.IsNullOrEmpty(content) && File.Exists(content))
                {
                    radio.LoadDeck("A", content);
                    radio.DeckA.Play();
                    _schedBlockAudioLoaded = true;
                }
            }
            else
            {
                // El audio del bloque se detiene y Deck A vuelve a la pista que tenía, donde iba
                if (_schedBlockAudioLoaded)
                {
                    // Deck A reloads the saved track and seeks back to its saved position. An
                    // empty saved path leaves the deck stopped.
                    radio.DeckA.Stop();
                    if (_schedDeckAPath != "")
                    {
                        radio.LoadDeck("A", _schedDeckAPath);
                        radio.DeckA.Seek(_schedDeckAPosition);
                    }
                    _schedBlockAudioLoaded = false;
                }
                // Playback resumes according to the snapshot flags, so decks that were idle before
                // the block stay idle.
                if (_schedDeckAWasPlaying) radio.DeckA.Play();
                if (_schedDeckBWasPlaying) radio.DeckB.Play();
                if (_schedAutodjWasEnabled) radio.AutoDJ.Resume();
            }
            _prevActiveRadioBlockId = currentRadioId;
        }

        ProgramBlock? tvBlock = _programs.FirstOrDefault(p => p.Channel == "TV" && p.AppliesToDay(today) && t >= p.Start && t < p.End);
        string? currentTvId = tvBlock?.Id;
        if (currentTvId != _prevActiveTvBlockId)
        {
            // TV is only reported: the active flag and the block's content path are passed on each
            // change, including a null path when no TV block is active.
            Services.AppState.SetScheduleTvActive(currentTvId != null, tvBlock?.ContentPath);
            _prevActiveTvBlockId = currentTvId;
        }
    }

    private static bool TryParseTime(string text, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        var parts = text.Trim().Split(':');
        // At least "H:m" is needed. Parts after the second are ignored, for example "10:15:45"
        // becomes 10:15, and "1430" fails.
        if (parts.Length < 2) return false;
        if (!int.TryParse(parts[0], out int h) || !int.TryParse(parts[1], out int m)) return false;
        // Hours are limited to 0–23, so "7:5" parses as 07:05 and "24:00" is rejected.
        if (h < 0 || h > HourEnd || m < 0 || m > 59) return false;
        result = new TimeSpan(h, m, 0);
        return true;
    }

    private static Color ParseColor(string hex)
    {
        // Any conversion error, for example a malformed or null string, falls back to the same
        // color as the dialog's Save button.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Color.FromRgb(124, 58, 237); }
    }
}
