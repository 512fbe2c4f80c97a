using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StreamBoss.Services;

namespace StreamBoss.Views.Commercials;

public partial class SpotDialog : Window
{
    /// <summary>
    /// Copied into the result unchanged, so neither mode lets the user change it. In edit mode it
    /// is the existing spot's Path, which the edit constructor's summary calls the group key.
    /// </summary>
    private readonly string _path = "";

    // Datos del spot que se está editando (se preservan tal cual, no se tocan en el diálogo)
    private readonly string _existingName = "";
    /// <summary>
    /// The play count and the duration are never shown or changed here; they only pass through to
    /// the result. In add mode they stay 0 and TimeSpan.Zero.
    /// </summary>
    private readonly int _existingPlayCount;
    private TimeSpan _existingDuration = TimeSpan.Zero;

    // Valores seleccionados (no todos los botones son CheckBox)
    private string _target = "Radio";
    private string _priority = "Normal";

    /// <summary>El spot resultante del diálogo. Solo válido si el diálogo retornó true.</summary>
    public SpotItem? Result { get; private set; }

    // Constructor base: carga y conecta el XAML una sola vez.
    private SpotDialog()
    {
        InitializeComponent();
        // Escape goes through the cancel handler, so it sets DialogResult to false like the cancel
        // button.
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                BtnCancelar_Click(this, new RoutedEventArgs());
        };
    }

    /// <summary>Constructor para agregar un spot nuevo (ruta desde OpenFileDialog).</summary>
    public SpotDialog(string path)
        : this()
    {
        _path = path;
        // The default name is the file name without its extension; for example
        // "C:\spots\promo.mp3" gives "promo".
        _existingName = Path.GetFileNameWithoutExtension(path);
        _existingPlayCount = 0;

        TxtDialogTitle.Text = "Agregar Comercial";
        TxtFileName.Text = Path.GetFileName(path);
        TxtName.Text = _existingName;

        SelectTarget("Radio");
        SelectPriority("Normal");
    }

    /// <summary>Constructor para editar un spot existente (Path = clave del grupo).</summary>
    public SpotDialog(SpotItem existing)
        : this()
    {
        _path = existing.Path;
        _existingName = existing.Name;
        _existingPlayCount = existing.PlayCount;
        _existingDuration = existing.Duration;

        TxtDialogTitle.Text = "Editar Comercial";
        TxtFileName.Text = Path.GetFileName(existing.Path);
        TxtName.Text = existing.Name;
        TxtSponsor.Text = existing.Sponsor;
        // If the stored Target matches none of "Radio", "TV" or "Both", no button is highlighted,
        // but _target still keeps the stored value and it is saved back.
        SelectTarget(existing.Target);
        SelectPriority(existing.Priority);

        // The checkboxes are set only when the spot has at least one day. Otherwise they keep
        // whatever state the XAML gives them.
        if (existing.Days is { Count: > 0 })
        {
            ChkLun.IsChecked = existing.Days.Contains(System.DayOfWeek.Monday);
            ChkMar.IsChecked = existing.Days.Contains(System.DayOfWeek.Tuesday);
            ChkMie.IsChecked = existing.Days.Contains(System.DayOfWeek.Wednesday);
            ChkJue.IsChecked = existing.Days.Contains(System.DayOfWeek.Thursday);
            ChkVie.IsChecked = existing.Days.Contains(System.DayOfWeek.Friday);
            ChkSab.IsChecked = existing.Days.Contains(System.DayOfWeek.Saturday);
            ChkDom.IsChecked = existing.Days.Contains(System.DayOfWeek.Sunday);
        }

        // The time window is loaded only when both ends exist. Unchecking ChkSinHorario fires its
        // Changed handler, which enables PanelHorario.
        if (existing.TimeStart.HasValue && existing.TimeEnd.HasValue)
        {
            ChkSinHorario.IsChecked = false;
            // The format gives zero-padded hours and minutes; for example 9h30 shows as "09:30".
            TxtHoraDesde.Text = existing.TimeStart.Value.ToString(@"hh\:mm");
            TxtHoraHasta.Text = existing.TimeEnd.Value.ToString(@"hh\:mm");
        }

        // Unlike the time window, one date bound is enough to show the validity panel.
        if (existing.DateFrom.HasValue || existing.DateTo.HasValue)
        {
            ChkSinVigencia.IsChecked = false;
            DpDesde.SelectedDate = existing.DateFrom;
            DpHasta.SelectedDate = existing.DateTo;
        }
    }

    // -------------------------------------------------------------------------
    // Selección de botones agrupados
    // -------------------------------------------------------------------------

    private void TargetButton_Click(object sender, RoutedEventArgs e)
        => SelectTarget((string)((Button)sender).Tag);

    /// <summary>
    /// Each button's Tag must be a string equal to one of the values that HighlightGroup compares
    /// against.
    /// </summary>
    private void PriorityButton_Click(object sender, RoutedEventArgs e)
        => SelectPriority((string)((Button)sender).Tag);

    private void SelectTarget(string target)
    {
        _target = target;
        HighlightGroup(target, (BtnTargetRadio, "Radio"), (BtnTargetTv, "TV"), (BtnTargetBoth, "Both"));
    }

    private void SelectPriority(string priority)
    {
        _priority = priority;
        HighlightGroup(priority, (BtnPrioAlta, "Alta"), (BtnPrioNormal, "Normal"), (BtnPrioBaja, "Baja"));
    }

    /// <summary>
    /// New brushes are created on every call. The active button gets the accent colour on its
    /// background and border, and the others get the normal background and the border colour.
    /// </summary>
    private static void HighlightGroup(string selected, params (Button btn, string value)[] group)
    {
        var accent = Color.FromRgb(0x7C, 0x3A, 0xED);
        var normal = Color.FromRgb(0x1E, 0x1E, 0x35);
        var border = Color.FromRgb(0x44, 0x44, 0x66);

        foreach (var (btn, value) in group)
        {
            // The comparison is ordinal and case-sensitive, so "alta" would leave every priority
            // button unhighlighted.
            bool isActive = value == selected;
            btn.Background = new SolidColorBrush(isActive ? accent : normal);
            btn.Foreground = Brushes.White;
            btn.BorderBrush = new SolidColorBrush(isActive ? accent : border);
        }
    }

    // -------------------------------------------------------------------------
    // Panel habilitado/deshabilitado según checkboxes "Sin restricción"
    // -------------------------------------------------------------------------

    private void ChkSinHorario_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire inside InitializeComponent before the panel field is assigned,
        // so this null guard avoids touching a null panel.
        if (PanelHorario == null) return;
        PanelHorario.IsEnabled = !(ChkSinHorario.IsChecked ?? false);
    }

    private void ChkSinVigencia_Changed(object sender, RoutedEventArgs e)
    {
        if (PanelVigencia == null) return;
        PanelVigencia.IsEnabled = !(ChkSinVigencia.IsChecked ?? false);
    }

    // -------------------------------------------------------------------------
    // Guardar / Cancelar
    // -------------------------------------------------------------------------

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name falls back to the original or file-derived name instead
        // of saving an empty one.
        string name = string.IsNullOrWhiteSpace(TxtName.Text) ? _existingName : TxtName.Text.Trim();

        // Días de la semana: los 7 o ninguno marcado equivalen a "todos los días".
        List<System.DayOfWeek>? days = null;
        var dayChecks = new[]
        {
            (ChkLun.IsChecked ?? false, System.DayOfWeek.Monday),
            (ChkMar.IsChecked ?? false, System.DayOfWeek.Tuesday),
            (ChkMie.IsChecked ?? false, System.DayOfWeek.Wednesday),
            (ChkJue.IsChecked ?? false, System.DayOfWeek.Thursday),
            (ChkVie.IsChecked ?? false, System.DayOfWeek.Friday),
            (ChkSab.IsChecked ?? false, System.DayOfWeek.Saturday),
            (ChkDom.IsChecked ?? false, System.DayOfWeek.Sunday),
        };
        // If all seven days are checked, days stays null, which means every day. A partial
        // selection becomes a list; for example, Monday and Friday give [Monday, Friday]. If none
        // is checked, a warning is shown and nothing is saved.
        if (dayChecks.Any(d => !d.Item1))
        {
            days = dayChecks.Where(d => d.Item1).Select(d => d.Item2).ToList();
            if (days.Count == 0)
            {
                System.Windows.MessageBox.Show("Elegí al menos un día de la semana (o dejá todos marcados).",
                    "Días", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        TimeSpan? timeStart = null, timeEnd = null;
        if (!(ChkSinHorario.IsChecked ?? false))
        {
            // A value must parse and lie within one day. For example, "9:30" is accepted, but
            // "1.02:00" parses to 26 hours and is rejected, as is "-01:00". The end is not
            // required to come after the start.
            bool startOk = TimeSpan.TryParse(TxtHoraDesde.Text.Trim(), out var ts) && ts >= TimeSpan.Zero && ts < TimeSpan.FromDays(1);
            bool endOk = TimeSpan.TryParse(TxtHoraHasta.Text.Trim(), out var te) && te >= TimeSpan.Zero && te < TimeSpan.FromDays(1);
            if (!startOk || !endOk)
            {
                System.Windows.MessageBox.Show("El horario tiene que ser una hora del día válida en formato HH:mm (00:00 a 23:59).",
                    "Horario inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            timeStart = ts;
            timeEnd = te;
        }

        DateTime? dateFrom = null, dateTo = null;
        if (!(ChkSinVigencia.IsChecked ?? false))
        {
            // Either date may be left empty, which gives a range open on that side.
            dateFrom = DpDesde.SelectedDate;
            dateTo = DpHasta.SelectedDate;
            // Only the date parts are compared, so two picks on the same day always pass.
            if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value.Date > dateTo.Value.Date)
            {
                System.Windows.MessageBox.Show("La fecha \"desde\" no puede ser posterior a \"hasta\".",
                    "Vigencia inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // The sponsor is trimmed, and the unchanged path, duration and play count are carried into
        // the new item.
        Result = new SpotItem(name, _path, _existingDuration, _existingPlayCount, _target, TxtSponsor.Text.Trim(), _priority, days, timeStart, timeEnd, dateFrom, dateTo);
        // Setting DialogResult on a window shown as a dialog closes it and makes ShowDialog return
        // true, which is the only case where Result is set.
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        // Result stays null here, so callers must check the dialog's return value before reading
        // Result.
        DialogResult = false;
    }
}
