/*
 * Collects a one-off spot (name, existing audio file, time of day, active flag and weekday flags)
 * as an IndividualSpotItem. Saving checks the fields in order and stops at the first failure with
 * a message, leaving the window open. Only a full pass sets Result and a true DialogResult, so
 * Result stays null after cancel or Escape.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using StreamBoss.Models;

namespace StreamBoss.Views.Estudio
{
    public partial class IndividualSpotDialog : Window
    {
        public IndividualSpotItem? Result { get; private set; }

        public IndividualSpotDialog()
        {
            InitializeComponent();
            // Escape goes through the cancel handler, so it closes the window the same way, with
            // DialogResult false.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    BtnCancelar_Click(this, new RoutedEventArgs());
            };
        }

        private void BtnElegirArchivo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Elegí el audio del spot",
                Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            TxtAudioPath.Text = dlg.FileName;
            // Suggests a name only when none is typed, e.g. "promo.mp3" gives "promo".
            if (string.IsNullOrWhiteSpace(TxtName.Text))
                TxtName.Text = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Ponele un nombre a la programación.", "Spot individual", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // File.Exists runs on the untrimmed text, which is also what AudioPath stores.
            if (string.IsNullOrWhiteSpace(TxtAudioPath.Text) || !System.IO.File.Exists(TxtAudioPath.Text))
            {
                MessageBox.Show("Elegí un archivo de audio válido.", "Spot individual", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A bare "2" parses as two days and fails the one-day bound, and "-1:00" fails the
            // zero bound.
            if (!TimeSpan.TryParse(TxtTime.Text.Trim(), out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            {
                MessageBox.Show("La hora de emisión tiene que ser válida, formato HH:mm.", "Spot individual", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Days is Monday first: index 0 is Monday and 6 is Sunday.
            Result = new IndividualSpotItem
            {
                Name = TxtName.Text.Trim(),
                AudioPath = TxtAudioPath.Text,
                Time = time,
                Active = ChkActive.IsChecked == true,
                Days = new[]
                {
                    ChkLun.IsChecked == true, ChkMar.IsChecked == true,
                    ChkMie.IsChecked == true, ChkJue.IsChecked == true,
                    ChkVie.IsChecked == true, ChkSab.IsChecked == true,
                    ChkDom.IsChecked == true,
                }
            };
            // Closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
