/*
 * Drives the studio's local recording panel and the weather voice test button, with
 * LocalRecordingService.Instance holding the recording settings and state. LoadRecordingUI copies
 * the saved settings into the controls while _loadingRecordingUI is set, and the change handlers
 * write edits back and call SaveSettings. The start and stop buttons only call the service.
 * OnRecordingStateChanged then refreshes the badge, the buttons, the auto-record text and the file
 * list on the UI thread, and records the start time that the elapsed-time text reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using StreamBoss.Services;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using UserControl = System.Windows.Controls.UserControl;

namespace StreamBoss.Views.Estudio
{
    public partial class EstudioView : UserControl
    {
        // ─────────────────────────────────────────
        // LOCUTOR DEL CLIMA (voz elegida en Clima)
        // ─────────────────────────────────────────

        private async void BtnWeatherTest_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = (Button)sender;
            // The button stays disabled while the weather run is awaited, so repeated clicks
            // cannot start overlapping runs.
            btn.IsEnabled = false;
            var (ok, report) = await WeatherVoiceService.Instance.RunNowAsync();
            btn.IsEnabled = true;
            TxtWeatherReport.Text = report;
            if (!ok) MessageBox.Show(report, "Clima con voz", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Any index other than 0 to 2, including -1 when nothing is selected, falls through to 320
        /// kbps.
        /// </summary>
        private static int SelectedRecordingBitrate(int comboIndex) => comboIndex switch
        {
            0 => 128,
            1 => 192,
            2 => 256,
            _ => 320
        };

        /// <summary>
        /// Bitrates with no matching entry show as index 1, so a stored 160 displays as 192 and
        /// becomes 192 once the combo is changed.
        /// </summary>
        private static int BitrateToComboIndex(int kbps) => kbps switch
        {
            128 => 0,
            256 => 2,
            320 => 3,
            _ => 1
        };

        private void LoadRecordingUI()
        {
            // Setting IsChecked and SelectedIndex below raises the Changed handlers, and this flag
            // makes them return instead of saving the values just loaded.
            _loadingRecordingUI = true;
            var svc = LocalRecordingService.Instance;
            TxtRecordingFolder.Text = svc.RecordingFolder;
            ChkAutoRecordOnAir.IsChecked = svc.AutoRecordOnAir;
            CboRecordingQuality.SelectedIndex = BitrateToComboIndex(svc.RecordingBitrate);
            _loadingRecordingUI = false;
            RefreshRecordingsList();
            RefreshRecordingPanelUI();
            RefreshAutoRecordStatusText();
        }

        private void ChkAutoRecordOnAir_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_loadingRecordingUI) return;
            LocalRecordingService.Instance.AutoRecordOnAir = ChkAutoRecordOnAir.IsChecked == true;
            LocalRecordingService.Instance.SaveSettings();
            RefreshAutoRecordStatusText();
        }

        private void CboRecordingQuality_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loadingRecordingUI) return;
            LocalRecordingService.Instance.RecordingBitrate = SelectedRecordingBitrate(CboRecordingQuality.SelectedIndex);
            LocalRecordingService.Instance.SaveSettings();
        }

        private void RefreshAutoRecordStatusText()
        {
            var svc = LocalRecordingService.Instance;
            // When auto-record is off the status line is blanked, so the recording state only
            // shows while auto-record is on.
            TxtAutoRecordStatus.Text = !svc.AutoRecordOnAir
                ? ""
                : svc.IsRecording ? "● Grabando automáticamente" : "Listo — arrancará sola al salir al aire";
        }

        private void BtnRecordingFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Elegí dónde guardar las grabaciones",
            };
            // A cancelled dialog leaves the text box, the service setting and the list untouched.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            TxtRecordingFolder.Text = dlg.SelectedPath;
            LocalRecordingService.Instance.RecordingFolder = dlg.SelectedPath;
            LocalRecordingService.Instance.SaveSettings();
            RefreshRecordingsList();
        }

        private void BtnRecordingOpen_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // This checks the folder shown in the text box, which can differ from the service's
            // folder if the box was left empty.
            if (!Directory.Exists(TxtRecordingFolder.Text))
            {
                MessageBox.Show("Esa carpeta todavía no existe — grabá algo primero.", "Grabaciones",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var psi = new ProcessStartInfo("explorer.exe");
            // ArgumentList passes the path as a single argument, so folders with spaces open
            // correctly.
            psi.ArgumentList.Add(TxtRecordingFolder.Text);
            Process.Start(psi);
        }

        private void BtnStartRecording_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (LocalRecordingService.Instance.IsRecording) return;
            // A blank box falls back to the service's default folder, and each file is named with
            // a timestamp to the second.
            var folder = string.IsNullOrWhiteSpace(TxtRecordingFolder.Text)
                ? LocalRecordingService.DefaultFolder() : TxtRecordingFolder.Text;
            var filePath = Path.Combine(folder, $"Grabacion_{DateTime.Now:yyyyMMdd_HHmmss}.mp3");
            var bitrate = SelectedRecordingBitrate(CboRecordingQuality.SelectedIndex);
            // Start reports failure by returning false, and the panel itself is updated later
            // through OnRecordingStateChanged, not here.
            if (!LocalRecordingService.Instance.Start(filePath, bitrate))
                MessageBox.Show("No se pudo iniciar la grabación — revisá que la carpeta sea escribible.",
                    "Grabar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The buttons, badge and list refresh when the service reports the state change, not in
        /// this handler.
        /// </summary>
        private void BtnStopRecording_Click(object sender, System.Windows.RoutedEventArgs e)
            => LocalRecordingService.Instance.Stop();

        private void OnRecordingStateChanged()
        {
            // The refresh is queued on the view's Dispatcher, so the UI controls are only touched
            // on the UI thread, whichever thread calls this.
            Dispatcher.InvokeAsync(() =>
            {
                // The start time is taken when the UI sees the change, so the timer counts from
                // that moment, and it is cleared to null when recording stops.
                _recordingStartedAt = LocalRecordingService.Instance.IsRecording ? DateTime.Now : (DateTime?)null;
                RefreshRecordingUI();
                RefreshRecordingPanelUI();
                RefreshRecordingsList();
                RefreshAutoRecordStatusText();
            });
        }

        private void RefreshRecordingPanelUI()
        {
            bool isRec = LocalRecordingService.Instance.IsRecording;
            TxtRecordingBadge.Text = isRec ? "GRABANDO" : "LISTO";
            var color = isRec
                ? Color.FromRgb(239, 68, 68)      // rojo on-air
                : Color.FromRgb(136, 136, 168);
            DotRecordingState.Fill = new SolidColorBrush(color);
            // Alpha 0x3C (60 of 255, about 24%) gives the badge a faint tint of the dot's colour.
            BadgeRecordingState.Background = new SolidColorBrush(Color.FromArgb(0x3C, color.R, color.G, color.B));
            BtnStartRecording.IsEnabled = !isRec;
            BtnStopRecording.IsEnabled = isRec;
        }

        private void RefreshRecordingTimerText()
        {
            RefreshRecordingPanelUI();  // Actualiza badge y estado primero
            // The hh format shows only the hours part of the TimeSpan, so 25 hours of recording
            // displays as 01:00:00.
            if (_recordingStartedAt is { } start)
            {
                var elapsed = DateTime.Now - start;
                TxtRecordingTimer.Text = elapsed.ToString(@"hh\:mm\:ss");
            }
            else
            {
                TxtRecordingTimer.Text = "00:00:00";
            }
        }

        private void RefreshRecordingsList()
        {
            // The shared placeholder element is removed with the rest and added back when there is
            // nothing to show.
            PanelRecordings.Children.Clear();
            var folder = TxtRecordingFolder.Text;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                PanelRecordings.Children.Add(TxtRecordingsEmpty);
                return;
            }
            // Only .mp3 files are listed, newest first by creation time, capped at 20.
            var files = Directory.GetFiles(folder, "*.mp3")
                .OrderByDescending(File.GetCreationTime)
                .Take(20)  // Mostrar solo las últimas 20
                .ToList();
            if (files.Count == 0)
            {
                PanelRecordings.Children.Add(TxtRecordingsEmpty);
                return;
            }
            foreach (var f in files)
            {
                var info = new FileInfo(f);
                var line = BuildSchedRow(
                    Path.GetFileNameWithoutExtension(f),
                    $"{info.CreationTime:dd/MM/yyyy HH:mm} · {info.Length / 1024.0 / 1024.0:0.0} MB",
                    active: true,
                    onRemove: () => { try { File.Delete(f); RefreshRecordingsList(); } catch { /* en uso / ya no está */ } });
                PanelRecordings.Children.Add(line);
            }
        }
    }
}
