/*
 * Edits the ten hotkey slots and two settings held by the PisadoresHotkeyService singleton. The
 * constructor copies the duck percentage and the only-one flag into the controls, then builds one
 * row per slot. Each Changed event from the service rebuilds all rows, and that subscription ends
 * when the window closes. Row buttons call back into the service to assign a file picked by
 * AssignSlot, clear a slot or trigger it, and the slider pushes its value as a whole percent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using StreamBoss.Services;

namespace StreamBoss.Views.Consola;

public partial class PisadoresDialog : Window
{
    public PisadoresDialog()
    {
        InitializeComponent();

        SliderDuck.Value = PisadoresHotkeyService.Instance.DuckToPercent;
        ChkOnlyOne.IsChecked = PisadoresHotkeyService.Instance.OnlyOneAtATime;

        // These handlers are attached after IsChecked is set, so loading the stored flag does not
        // write it straight back to the service.
        ChkOnlyOne.Checked   += (_, _) => PisadoresHotkeyService.Instance.SetOnlyOneAtATime(true);
        ChkOnlyOne.Unchecked += (_, _) => PisadoresHotkeyService.Instance.SetOnlyOneAtATime(false);

        RenderSlots();
        PisadoresHotkeyService.Instance.Changed += RenderSlots;
        Closed += (_, _) => PisadoresHotkeyService.Instance.Changed -= RenderSlots;
    }

    private void RenderSlots()
    {
        // Rows are rebuilt from scratch rather than updated in place, so any single slot change
        // repaints all ten.
        PanelSlots.Children.Clear();
        // Reads slots 0 through 9, so Slots must hold at least ten entries or the indexer fails.
        for (int i = 0; i < 10; i++)
        {
            PanelSlots.Children.Add(BuildRow(i));
        }
    }

    private Border BuildRow(int index)
    {
        var s = PisadoresHotkeyService.Instance.Slots[index];
        // hasFile sets the row's whole state: a violet or dim badge, the file name or "(vacío)",
        // and whether Quitar and ▶ are enabled.
        var hasFile = !string.IsNullOrEmpty(s.FilePath);

        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 48))
        };

        var grid = new Grid();
        // The badge column is a fixed 30 units, the star column takes the remaining width for the
        // name, and the three button columns are 60 units each.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });     // F#
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // nombre
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });    // Asignar
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });    // Quitar
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });    // Probar

        // F# label
        var fkBadge = new Border
        {
            Width = 26, Height = 26,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(hasFile ? Color.FromRgb(124, 58, 237) : Color.FromRgb(42, 42, 69))
        };
        fkBadge.Child = new TextBlock
        {
            Text = s.Label,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(fkBadge, 0);

        // Nombre archivo
        var nameText = new TextBlock
        {
            Text = hasFile ? s.DisplayName : "(vacío)",
            FontSize = 12,
            Foreground = hasFile ? Brushes.White : new SolidColorBrush(Color.FromRgb(112, 112, 144)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 6, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);

        // Botón Asignar
        var btnAsignar = new Button
        {
            Content = "Asignar",
            Padding = new Thickness(0, 5, 0, 5),
            FontSize = 10.5,
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 69)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // index is this call's own parameter, so each row's lambdas keep their own slot number
        // rather than sharing one value.
        btnAsignar.Click += (_, _) => AssignSlot(index);
        Grid.SetColumn(btnAsignar, 2);

        // Botón Quitar
        var btnQuitar = new Button
        {
            Content = "Quitar",
            Padding = new Thickness(0, 5, 0, 5),
            FontSize = 10.5,
            Margin = new Thickness(4, 0, 4, 0),
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 69)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsEnabled = hasFile
        };
        // No repaint happens here; the row only changes when the service raises Changed and
        // RenderSlots runs.
        btnQuitar.Click += (_, _) => PisadoresHotkeyService.Instance.ClearSlot(index);
        Grid.SetColumn(btnQuitar, 3);

        // Botón Probar
        var btnTest = new Button
        {
            Content = "▶",
            Padding = new Thickness(0, 5, 0, 5),
            FontSize = 12,
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsEnabled = hasFile
        };
        // This button is disabled for empty slots, so Trigger is reached from here only for a slot
        // that has a file.
        btnTest.Click += (_, _) => PisadoresHotkeyService.Instance.Trigger(index);
        Grid.SetColumn(btnTest, 4);

        grid.Children.Add(fkBadge);
        grid.Children.Add(nameText);
        grid.Children.Add(btnAsignar);
        grid.Children.Add(btnQuitar);
        grid.Children.Add(btnTest);

        row.Child = grid;
        return row;
    }

    private void AssignSlot(int index)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Elegí el audio del pisador",
            Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
        };
        // ShowDialog returns bool?, and both false and null leave the slot unchanged.
        if (dlg.ShowDialog() != true) return;

        PisadoresHotkeyService.Instance.Assign(index, dlg.FileName);
    }

    private void SliderDuck_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The cast truncates toward zero, so 37.8 becomes 37, and the label and the service both
        // get that same whole number.
        var pct = (int)e.NewValue;
        TxtDuckValue.Text = $"{pct}%";
        PisadoresHotkeyService.Instance.SetDuckToPercent(pct);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
