/*
 * Modal dialog that builds one rotation element from its form fields. Save checks, in order, a
 * name, an existing folder, a positive song count and two parseable times. It shows a message and
 * keeps the dialog open at the first failure. On success it fills `Result` and sets `DialogResult`
 * to true, which closes the window. Cancel and Escape set it to false and leave `Result` null.
 */
using System;
using System.IO;
using System.Windows;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.Estudio
{
    public partial class RotationElementDialog : Window
    {
        /// <summary>
        /// Null until a save passes every check, so callers read it only after `ShowDialog` returns
        /// true.
        /// </summary>
        public RotationElementItem? Result { get; private set; }

        public RotationElementDialog()
        {
            InitializeComponent();
            KeyDown += (_, e) =>
            {
                // Escape goes through the cancel handler, so both ways out close the same way.
                if (e.Key == System.Windows.Input.Key.Escape) { BtnCancelar_Click(this, new RoutedEventArgs()); }
            };
        }

        private void BtnElegirCarpeta_Click(object sender, RoutedEventArgs e)
        {
            // `using` disposes the WinForms dialog once the handler returns.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Elegí la carpeta de audios para este elemento",
            };
            // Only OK replaces the text, so cancelling keeps the previous path.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtFolder.Text = dlg.SelectedPath;
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show("Ponele un nombre al elemento.", "Elemento de rotación", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The folder must exist at the moment of saving, not merely be non-blank.
            if (string.IsNullOrWhiteSpace(TxtFolder.Text) || !Directory.Exists(TxtFolder.Text))
            {
                MessageBox.Show("Elegí una carpeta válida.", "Elemento de rotación", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The text is trimmed first, so " 3 " gives 3, while "0", "-2" and "abc" are rejected.
            if (!int.TryParse(TxtEveryN.Text.Trim(), out var everyN) || everyN <= 0)
            {
                MessageBox.Show("\"Cada cuántas canciones\" tiene que ser un número mayor que 0.", "Elemento de rotación", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!TimeSpan.TryParse(TxtDesde.Text.Trim(), out var tStart) ||
                !TimeSpan.TryParse(TxtHasta.Text.Trim(), out var tEnd))
            {
                MessageBox.Show("El horario Desde/Hasta tiene que ser válido, formato HH:mm.", "Elemento de rotación", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The enum fields are cast from each combo's `SelectedIndex`, so the item order in
            // each combo must match its enum's declaration order. Volume is the slider value
            // divided by 100, e.g. 75 becomes 0.75. `Days` holds seven flags in checkbox order
            // from `ChkLun` to `ChkDom`.
            Result = new RotationElementItem
            {
                Name = TxtName.Text.Trim(),
                Type = (RotationElementType)CboType.SelectedIndex,
                FolderPath = TxtFolder.Text,
                EveryNSongs = everyN,
                Position = (RotationPosition)CboPosition.SelectedIndex,
                Order = (RotationOrder)CboOrder.SelectedIndex,
                Volume = SliderVolume.Value / 100.0,
                Transition = (RotationTransition)CboTransition.SelectedIndex,
                Active = ChkActive.IsChecked == true,
                TimeStart = tStart,
                TimeEnd = tEnd,
                Days = new[]
                {
                    ChkLun.IsChecked == true, ChkMar.IsChecked == true, ChkMie.IsChecked == true,
                    ChkJue.IsChecked == true, ChkVie.IsChecked == true, ChkSab.IsChecked == true,
                    ChkDom.IsChecked == true,
                },
            };
            // Setting `DialogResult` on a window opened with `ShowDialog` closes it and returns
            // that value to the caller.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
