/*
 * Modal window that collects the settings for one ad batch and hands them back as an AdBatchItem.
 * The save handler, reached by the button or by Enter, checks the fields in order and stops at the
 * first failure, showing a message and leaving the window open. When every check passes it builds
 * Result and sets DialogResult true. The activation combo switches the interval label and swaps
 * the default interval between the two modes.
 */
using System.Windows;
using System.Windows.Controls;
using WinFormsControls = System.Windows.Forms;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Estudio
{
    public partial class AdBatchDialog : Window
    {
        // Resultado del diálogo. null si el usuario canceló.
        public AdBatchItem? Result { get; private set; }

        public AdBatchDialog()
        {
            InitializeComponent();

            // Enter = confirmar.
            KeyDown += (_, e) =>
            {
                // Enter anywhere in the window, text boxes included, runs the full save
                // validation, so an invalid field only shows its message.
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    BtnGuardar_Click(this, new RoutedEventArgs());
                }
            };
        }

        private void CboActivation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before the label field is
            // assigned, so it bails out then.
            if (TxtIntervalLabel == null) return;

            // Index 0 means minutes; any other index is treated as songs.
            var esPorMinutos = CboActivation.SelectedIndex == 0;
            TxtIntervalLabel.Text = esPorMinutos ? "Cada (minutos)" : "Cada (canciones)";

            // Deja el valor sugerido al tope de cada modo (20 = default de Minutos,
            // 5 = default de Canciones) — solo cuando el campo todavía tiene uno de
            // los DOS defaults conocidos (recién abierto o si el operador no lo editó);
            // si ya escribió algo propio, se respeta.
            var actual = TxtInterval.Text;
            // Example: switching to songs with "20" in the box gives "5", while a typed "12" stays
            // as is.
            if (actual == "20" || actual == "5")
            {
                TxtInterval.Text = esPorMinutos ? "20" : "5";
            }
        }

        private void BtnElegirCarpeta_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new WinFormsControls.FolderBrowserDialog
            {
                Description = "Elegí la carpeta de spots publicitarios"
            };
            // Cancelling the picker keeps whatever path was already in the box.
            if (dlg.ShowDialog() != WinFormsControls.DialogResult.OK) return;

            TxtFolder.Text = dlg.SelectedPath;
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Ponele un nombre a la tanda.", "Tanda publicitaria",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The folder must exist at save time; the path is stored untrimmed, unlike the name.
            if (string.IsNullOrWhiteSpace(TxtFolder.Text) || !System.IO.Directory.Exists(TxtFolder.Text))
            {
                MessageBox.Show("Elegí una carpeta válida.", "Tanda publicitaria",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Trim allows surrounding spaces; "0", "-3" or "abc" are rejected.
            if (!int.TryParse(TxtInterval.Text.Trim(), out var interval) || interval <= 0)
            {
                MessageBox.Show("El intervalo tiene que ser un número mayor que 0.", "Tanda publicitaria",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!int.TryParse(TxtSpotsPerBatch.Text.Trim(), out var spots) || spots <= 0)
            {
                MessageBox.Show("Spots por tanda tiene que ser un número mayor que 0.", "Tanda publicitaria",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both times must parse, and either one failing shows the same message.
            if (!System.TimeSpan.TryParse(TxtDesde.Text.Trim(), out var desde) ||
                !System.TimeSpan.TryParse(TxtHasta.Text.Trim(), out var hasta))
            {
                MessageBox.Show("El horario Desde/Hasta tiene que ser válido, formato HH:mm.", "Tanda publicitaria",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var esPorMinutos = CboActivation.SelectedIndex == 0;
            // Only the interval for the chosen mode takes the typed value; the other keeps its
            // default, e.g. songs mode with 3 gives IntervalSongs 3 and IntervalMinutes 20. Order
            // casts the combo index straight to RotationOrder, so the combo items must follow the
            // enum order, and Days holds seven flags starting with Monday.
            Result = new AdBatchItem
            {
                Name = TxtName.Text.Trim(),
                FolderPath = TxtFolder.Text,
                ActivationMode = esPorMinutos ? AdActivationMode.CadaNMinutos : AdActivationMode.CadaNCanciones,
                IntervalMinutes = esPorMinutos ? interval : 20,
                IntervalSongs = esPorMinutos ? 5 : interval,
                SpotsPerBatch = spots,
                TimeStart = desde,
                TimeEnd = hasta,
                Order = (RotationOrder)CboOrder.SelectedIndex,
                Active = ChkActive.IsChecked == true,
                Days = new[]
                {
                    ChkLun.IsChecked == true,
                    ChkMar.IsChecked == true,
                    ChkMie.IsChecked == true,
                    ChkJue.IsChecked == true,
                    ChkVie.IsChecked == true,
                    ChkSab.IsChecked == true,
                    ChkDom.IsChecked == true
                }
            };

            // Setting this on a window opened with ShowDialog closes it and returns true, after
            // which the caller reads Result.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Result is left null here.
            DialogResult = false;
        }
    }
}
