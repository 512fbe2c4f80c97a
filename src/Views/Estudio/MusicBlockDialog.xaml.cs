/*
 * Collects a scheduled music block (name, existing folder, start time, rotation order, active flag
 * and weekday flags) as a MusicBlockItem. The folder comes from a Windows Forms folder picker.
 * Saving validates name, folder and time in that order, and the first failure shows a message and
 * returns, so the window stays open. Only a full pass fills Result and sets DialogResult true,
 * while cancel or Escape closes with Result still null.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using StreamBoss.Models;
using StreamBoss.Services;
using WinForms = System.Windows.Forms;

namespace StreamBoss.Views.Estudio
{
    public partial class MusicBlockDialog : Window
    {
        // Resultado: se setea al confirmar; null si se canceló.
        public MusicBlockItem? Result { get; private set; }

        public MusicBlockDialog()
        {
            InitializeComponent();
            // Escape reuses the cancel handler, so both exits close with DialogResult false.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    BtnCancelar_Click(this, new RoutedEventArgs());
            };
        }

        private void BtnElegirCarpeta_Click(object sender, RoutedEventArgs e)
        {
            // The using declaration disposes the Windows Forms dialog when the handler returns.
            using var dlg = new WinForms.FolderBrowserDialog
            {
                Description = "Elegí la carpeta del bloque musical"
            };
            if (dlg.ShowDialog() != WinForms.DialogResult.OK)
                return;

            TxtFolder.Text = dlg.SelectedPath;
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Ponele un nombre al bloque.", "Bloque musical",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Directory.Exists checks the untrimmed text, which is also the value stored in
            // FolderPath.
            if (string.IsNullOrWhiteSpace(TxtFolder.Text) || !Directory.Exists(TxtFolder.Text))
            {
                MessageBox.Show("Elegí una carpeta válida.", "Bloque musical",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The time must fall within one day: "7:30" passes as 07:30, while a bare "2" parses
            // as two days and is rejected.
            if (!TimeSpan.TryParse(TxtTime.Text.Trim(), out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                MessageBox.Show("La hora de inicio tiene que ser válida, formato HH:mm.", "Bloque musical",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Order casts the combo's selected position straight to a RotationOrder value, so the
            // combo items must follow the enum's order. Days is Monday first, from index 0 to 6.
            Result = new MusicBlockItem
            {
                Name = TxtName.Text.Trim(),
                FolderPath = TxtFolder.Text,
                StartTime = time,
                Order = (RotationOrder)CboOrder.SelectedIndex,
                Active = ChkActive.IsChecked == true,
                Days = new[]
                {
                    ChkLun.IsChecked == true, ChkMar.IsChecked == true,
                    ChkMie.IsChecked == true, ChkJue.IsChecked == true,
                    ChkVie.IsChecked == true, ChkSab.IsChecked == true,
                    ChkDom.IsChecked == true,
                }
            };
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
