/*
 * Fills the microphone combo box and applies the user's choice: the picked device name is saved to
 * app settings, and an already active microphone is re-activated on the selected index.
 */
using System.Windows;
using StreamBoss.Services.Audio;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView
{
    private void RefreshMicDevices()
    {
        // The handler is detached while refilling, so clearing and setting SelectedIndex neither
        // save a setting nor restart the mic. With no devices, a placeholder sits at index 0.
        CboMicDevice.SelectionChanged -= CboMicDevice_SelectionChanged;
        CboMicDevice.Items.Clear();
        var devices = MicrophoneService.GetDevices();
        if (devices.Length == 0)
            CboMicDevice.Items.Add("No se encontraron dispositivos");
        else
            foreach (var d in devices) CboMicDevice.Items.Add(d);
        CboMicDevice.SelectedIndex = devices.Length == 0
            ? 0
            : MicrophoneService.ResolvePreferredDeviceIndex();
        CboMicDevice.SelectionChanged += CboMicDevice_SelectionChanged;
    }

    private void BtnMicRefresh_Click(object sender, RoutedEventArgs e) => RefreshMicDevices();

    private void CboMicDevice_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CboMicDevice.SelectedItem is string name)
        {
            var mirror = Services.AppSettingsService.Instance.Current;
            // Settings are saved only when the name actually changes.
            if (mirror.MicrophoneDevice != name) { mirror.MicrophoneDevice = name; Services.AppSettingsService.Instance.Save(mirror); }
        }
        if (!MicrophoneService.Instance.IsActive) return;
        // Math.Max turns a -1 (no selection) index into 0.
        MicrophoneService.Instance.Activate(Math.Max(0, CboMicDevice.SelectedIndex));
    }
}
