/*
 * Backs the settings page. On construction it copies AppSettingsService.Instance.Current into the
 * form controls; the user edits them across tabbed panels, and saving writes them back into that
 * same object before calling Save. Server fields can be saved on their own, or tested with a
 * single Icecast or SHOUTcast handshake that also saves on success; each path then restarts
 * IcecastStatsService with the new endpoint. Volume sliders take effect immediately, library
 * folder edits are saved at once, and a library scan writes its results to the database. The
 * _testingConnection flag links the connection test to both save buttons.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Serilog;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using WinMedia = System.Windows.Media;

namespace StreamBoss.Views.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The tab button currently highlighted. SelectTab reads it to restore the previous button's
    /// look before styling the new one; it is null until the first selection.
    /// </summary>
    private Button? _activeTab;
    /// <summary>
    /// Tracks which of the two password controls holds the current value. When true it is the plain
    /// TextBox, otherwise the PasswordBox. Every save and test path reads the password through this
    /// flag.
    /// </summary>
    private bool _pwdVisible;

    // Lifetime of the async library scan kicked off from this page
    // ("Escanear carpetas ahora"). Cancelled on navigation away.
    private CancellationTokenSource? _scanCts;

    // Re-entrancy guard: while a "Probar Conexión" is in flight the Guardar
    // buttons are blocked to prevent writing half-validated form data.
    private bool _testingConnection;

    // ── Ciclo de vida ─────────────────────────────────────────────────────────

    public SettingsView()
    {
        // InitializeComponent must run first, because LoadSettings writes straight into the named
        // controls that it creates.
        InitializeComponent();
        LoadSettings();

        // Se activa la primera pestaña una sola vez al cargar la vista.
        Loaded += (_, _) => SelectTab(TabEmisora);

        // Al salir de la vista se cancela cualquier escaneo iniciado desde aquí.
        Unloaded += (_, _) =>
        {
            // Cancelling only signals the token; the scan loop in BtnScanNow_Click sees it before
            // its next folder and before writing to the database.
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _scanCts = null;
        };
    }

    // ── Cargar settings en los campos ─────────────────────────────────────────

    private void LoadSettings()
    {
        // Reads from the live shared settings object and never writes to it. That is why Cancel
        // can call this again to throw away unsaved edits on every tab.
        var s = AppSettingsService.Instance.Current;

        // ── Emisora ───────────────────────────────────────────────────────────
        TxtStationName.Text = s.StationName;
        // Each text field is filled as stored, with no trimming or defaults. Only the fields below
        // that use IsNullOrWhiteSpace get a fallback value.
        TxtStationSlogan.Text = s.StationSlogan;
        TxtStationWebsite.Text = s.StationWebsite;
        // An unknown or missing genre tag falls back to the "Variada" item, and then to the first
        // item (see SelectComboByTag).
        SelectComboByTag(CboStationGenre, s.StationGenre, "Variada");
        // Loads the preview from the saved path, or shows the placeholder when the path is blank
        // or the file is missing.
        LoadLogoPreview(s.StationLogoPath);
        // A null-free bool becomes IsChecked; BtnGuardar_Click reads it back with == true.
        TogEmisoraPublica.IsChecked = s.PublicDirectoryListing;

        // ── Servidores ────────────────────────────────────────────────────────
        TxtServerHost.Text = string.IsNullOrWhiteSpace(s.ActiveServerHost) || s.ActiveServerHost == "localhost"
            ? "stream.radiohost.example"
            : s.ActiveServerHost;
        // A stored port of zero or less shows as "8000" in the field. It is only written back when
        // the user saves.
        TxtServerPort.Text = s.ActiveServerPort > 0 ? s.ActiveServerPort.ToString() : "8000";
        // The mountpoint is shown as stored. For a SHOUTcast config this is usually "/", and
        // CboServerType_SelectionChanged may replace it when Icecast is selected.
        TxtServerMount.Text = s.ActiveServerMountpoint;
        // A blank user shows as "source", the value the Icecast hint says to use.
        TxtServerUser.Text = string.IsNullOrWhiteSpace(s.ActiveServerUser) ? "source" : s.ActiveServerUser;
        // The password always goes into the PasswordBox, since visibility is reset to the masked
        // state just below.
        PwdServer.Password = s.ActiveServerPassword;

        // Four SHOUTcast-style names map to index 1. Every other value, including "Icecast", blank
        // or unknown text, maps to index 0. Saving only writes back "SHOUTcast" or "Icecast", so a
        // stored "SonicPanel" becomes "SHOUTcast" after the next save.
        CboServerType.SelectedIndex = s.ActiveServerType is "SHOUTcast" or "SHOUTcast v1" or "SHOUTcast v2" or "SonicPanel" ? 1 : 0;
        // Forces the masked state so the PasswordBox just filled is the one that save and test
        // read from.
        _pwdVisible = false;
        PwdServer.Visibility = Visibility.Visible;
        TxtServerPwdVisible.Visibility = Visibility.Collapsed;
        // Keeps the toggle glyph matching the masked state. BtnTogglePwd_Click swaps it on each
        // toggle.
        BtnTogglePwd.Content = "👁";
        // The preview is rebuilt from the freshly filled host, port and mount fields.
        UpdateStreamUrlPreview();

        // ── Audio ─────────────────────────────────────────────────────────────
        SelectComboByTag(CboAudioSampleRate, s.AudioSampleRate.ToString(), "44100");
        SelectComboByTag(CboAudioChannels, s.AudioChannels.ToString(), "2");
        SelectComboByTag(CboAudioBitrate, s.AudioBitrate.ToString(), "128");
        // Setting the slider raises its ValueChanged handler whenever the value differs, so
        // loading also pushes the stored gain and music volume to the live services.
        SliderMicVol.Value = s.MicrophoneVolume;
        SliderMusicVol.Value = s.MusicVolume;
        // The labels are set directly here as well, in case the slider value is unchanged and no
        // ValueChanged event fires.
        TxtMicVolLabel.Text = $"{s.MicrophoneVolume}%";
        TxtMusicVolLabel.Text = $"{s.MusicVolume}%";
        // The stored device is only a preference; a selection already in the combo takes priority
        // (see RefreshMicDevices).
        RefreshMicDevices(s.MicrophoneDevice);

        // ── Redes ─────────────────────────────────────────────────────────────
        TxtFacebookKey.Password = s.FacebookStreamKey;
        // Stream keys go into PasswordBoxes; saving trims them.
        TxtYouTubeKey.Password = s.YouTubeStreamKey;
        TxtTwitchKey.Password = s.TwitchStreamKey;

        // A blank URL shows a default ingest URL, which is then saved as-is on the next save.
        TxtTiktokUrl.Text = string.IsNullOrWhiteSpace(s.TikTokRtmpUrl) ? "rtmp://push.live.tiktok.com/live/" : s.TikTokRtmpUrl;
        TxtTiktokKey.Password = s.TikTokStreamKey;

        // Same fallback pattern as the field above: a blank stored URL is replaced by a default so
        // the field is never empty.
        TxtInstagramUrl.Text = string.IsNullOrWhiteSpace(s.InstagramRtmpUrl) ? "rtmps://live-upload.instagram.com:443/rtmp/" : s.InstagramRtmpUrl;
        TxtInstagramKey.Password = s.InstagramStreamKey;

        // A blank name shows "Mi servidor"; the URL and key below have no default.
        TxtCustomRtmpName.Text = string.IsNullOrWhiteSpace(s.CustomRtmpName) ? "Mi servidor" : s.CustomRtmpName;
        TxtCustomRtmp.Text = s.CustomRtmpUrl;
        TxtCustomRtmpKey.Password = s.CustomRtmpKey;

        // ── Chat ──────────────────────────────────────────────────────────────
        TxtChatTwitchChannel.Text = s.TwitchChannel;
        // The API key and live chat id are plain TextBoxes, not masked, and are trimmed on save.
        TxtChatYtApiKey.Text = s.YouTubeApiKey;
        TxtChatYtLiveChatId.Text = s.YouTubeLiveChatId;

        // ── Biblioteca ────────────────────────────────────────────────────────
        TogAutoScan.IsChecked = s.AutoScanOnStartup;
        // Folder rows are built from the settings' own lists, not from the form, because folder
        // changes are saved immediately.
        RenderFolderList();
    }

    /// <summary>
    /// Rebuilds the device list each call. The device to select is resolved first: the combo's
    /// current string selection, then preferredDevice. The list is then replaced by
    /// MicrophoneService.GetDevices(), and the resolved name is reselected if it is still present,
    /// otherwise the first device is.
    /// </summary>
    private void RefreshMicDevices(string preferredDevice)
    {
        // This must be read before Items.Clear(), which drops the selection.
        var selected = CboMicDevice.SelectedItem as string ?? preferredDevice;

        CboMicDevice.Items.Clear();
        var devices = MicrophoneService.GetDevices();

        // With no devices, one placeholder entry is shown and the combo is disabled.
        // BtnGuardar_Click skips a disabled combo, so the placeholder text is never saved as a
        // device.
        if (devices.Length == 0)
        {
            CboMicDevice.Items.Add("No se detectó ningún micrófono");
            CboMicDevice.SelectedIndex = 0;
            CboMicDevice.IsEnabled = false;
            return;
        }

        foreach (var d in devices)
            CboMicDevice.Items.Add(d);

        CboMicDevice.IsEnabled = true;

        // Exact, case-sensitive match on the device name. For example, if ["A","B"] is selected as
        // "B", index 1 is chosen; if the saved "C" is gone, index 0 is chosen.
        int match = Array.IndexOf(devices, selected);
        CboMicDevice.SelectedIndex = match >= 0 ? match : 0;
    }

    /// <summary>
    /// Picks the item whose Tag text equals tag, else the one equal to fallbackTag, else the first
    /// item. The explicit ComboBoxItem in foreach casts each entry, so every item must be a
    /// ComboBoxItem.
    /// </summary>
    private static void SelectComboByTag(ComboBox cbo, string tag, string fallbackTag)
    {
        // First pass: an exact match on the requested tag returns immediately.
        foreach (ComboBoxItem item in cbo.Items)
        {
            if (item.Tag?.ToString() == tag)
            {
                cbo.SelectedItem = item;
                return;
            }
        }

        // Second pass runs only when no item matched the requested tag.
        foreach (ComboBoxItem item in cbo.Items)
        {
            if (item.Tag?.ToString() == fallbackTag)
            {
                cbo.SelectedItem = item;
                return;
            }
        }

        // An empty combo is left with no selection.
        if (cbo.Items.Count > 0) cbo.SelectedIndex = 0;
    }

    private void CboServerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Se dispara durante InitializeComponent() antes de que los campos
        // queden asignados — se ignora hasta que el control esté listo.
        if (PanelMountpoint == null) return;

        // Index 1 is the SHOUTcast entry, matching the mapping in LoadSettings and the saves.
        bool isSHOUTcast = CboServerType.SelectedIndex == 1;

        // SHOUTcast no usa un mountpoint lógico como Icecast: al guardar se
        // deja "/". En Icecast el mountpoint identifica el flujo y se
        // requiere (ej. /stream). Se oculta en SHOUTcast para no distraer
        // al usuario.
        PanelMountpoint.Visibility = isSHOUTcast ? Visibility.Collapsed : Visibility.Visible;

        // The hint controls are null-checked for the same early-firing reason as PanelMountpoint
        // above.
        if (TxtUserHint != null)
            TxtUserHint.Text = isSHOUTcast
                ? "SHOUTcast: usuario DJ del panel"
                : "Icecast: siempre \"source\"";

        // Sugiere un mountpoint válido para Icecast cuando no hay uno usable.
        if (!isSHOUTcast)
        {
            // A null mount box yields "" so the checks below still run.
            var current = TxtServerMount?.Text.Trim() ?? "";
            // Only empty, "/" and "/;stream/1" are replaced with "/stream"; any other mount the
            // user typed is kept.
            if (TxtServerMount != null && (string.IsNullOrWhiteSpace(current) || current == "/;stream/1" || current == "/"))
                TxtServerMount.Text = "/stream";

            if (TxtUserHint != null) TxtUserHint.Text = "Icecast: siempre \"source\"";
            if (TxtMountHint != null) TxtMountHint.Text = "Ejemplo: /stream  o  /rec_xxxxxx";
            // A blank user is filled with "source" when switching to Icecast; a non-blank one is
            // left alone.
            if (TxtServerUser != null && string.IsNullOrWhiteSpace(TxtServerUser.Text))
                TxtServerUser.Text = "source";
        }

        // The preview changes shape between the two types, so it is rebuilt after every switch.
        UpdateStreamUrlPreview();
    }

    private void UpdateStreamUrlPreview()
    {
        var host = TxtServerHost?.Text.Trim() ?? "";
        var port = TxtServerPort?.Text.Trim() ?? "";
        var isSHOUT = CboServerType?.SelectedIndex == 1;

        // SHOUTcast ignores the mount box entirely; saves store "/" for it.
        if (isSHOUT)
        {
            TxtStreamUrlPreview.Text = $"http://{host}:{port}";
            return;
        }

        var mount = TxtServerMount?.Text.Trim() ?? "/stream";
        // This only fixes the preview text. Saves store the mount exactly as typed and trimmed.
        if (!mount.StartsWith("/")) mount = "/" + mount;
        TxtStreamUrlPreview.Text = $"http://{host}:{port}{mount}";
    }

    private void SettingsTab_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag picks the panel inside SelectTab.
        if (sender is Button btn)
            SelectTab(btn);
    }

    /// <summary>
    /// Restyles the old and new tab buttons, hides every panel, then shows the one named by the new
    /// button's Tag. An unknown or missing Tag falls back to the Emisora panel.
    /// </summary>
    private void SelectTab(Button btn)
    {
        // Restaura el botón anterior a su estado base antes de activar el nuevo.
        if (_activeTab != null)
        {
            _activeTab.Background = WinMedia.Brushes.Transparent;
            // Theme brushes are looked up at runtime, with a fixed brush as fallback when the
            // resource is absent.
            _activeTab.Foreground = System.Windows.Application.Current.TryFindResource("BrTextMuted") as WinMedia.Brush
                                    ?? WinMedia.Brushes.Gray;
            _activeTab.FontWeight = FontWeights.Normal;
        }

        // Stored before restyling so the next call can restore this button.
        _activeTab = btn;
        btn.Background = System.Windows.Application.Current.TryFindResource("BrAccent") as WinMedia.Brush
                         ?? new WinMedia.SolidColorBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
        btn.Foreground = WinMedia.Brushes.White;
        btn.FontWeight = FontWeights.SemiBold;

        // Every panel is collapsed first so exactly one is visible after the switch below.
        PanelEmisora.Visibility = Visibility.Collapsed;
        PanelAudio.Visibility = Visibility.Collapsed;
        PanelServidores.Visibility = Visibility.Collapsed;
        PanelBiblioteca.Visibility = Visibility.Collapsed;
        PanelRedes.Visibility = Visibility.Collapsed;
        PanelChat.Visibility = Visibility.Collapsed;
        PanelLicencia.Visibility = Visibility.Collapsed;

        switch (btn.Tag?.ToString())
        {
            case "Emisora": PanelEmisora.Visibility = Visibility.Visible; break;
            case "Audio":
                PanelAudio.Visibility = Visibility.Visible;
                // Refreshed on tab open, not just at settings load, so
                // plugging in a microphone and re-opening this tab picks
                // it up without restarting the app.
                RefreshMicDevices(AppSettingsService.Instance.Current.MicrophoneDevice);
                // The other tabs only toggle visibility.
                break;
            case "Servidores": PanelServidores.Visibility = Visibility.Visible; break;
            case "Biblioteca": PanelBiblioteca.Visibility = Visibility.Visible; break;
            case "Redes": PanelRedes.Visibility = Visibility.Visible; break;
            case "Chat": PanelChat.Visibility = Visibility.Visible; break;
            case "Licencia": PanelLicencia.Visibility = Visibility.Visible; break;
            default: PanelEmisora.Visibility = Visibility.Visible; break;
        }
    }

    // Selecciona una pestaña desde fuera de la vista. La sección se
    // identifica por el Tag de cada pestaña ("Emisora", "Audio", ...).
    public void NavigateTo(string section)
    {
        // Keys match the Tag names used by SelectTab. The lookup is case-sensitive, with the
        // default comparer.
        var map = new Dictionary<string, Button>
        {
            ["Emisora"] = TabEmisora,
            ["Audio"] = TabAudio,
            ["Servidores"] = TabServidores,
            ["Biblioteca"] = TabBiblioteca,
            ["Redes"] = TabRedes,
            ["Chat"] = TabChat,
            ["Licencia"] = TabLicencia,
        };

        // An unknown section name is ignored, leaving the current tab as it was.
        if (map.TryGetValue(section, out var btn))
            SelectTab(btn);
    }

    // ── Validación de puerto y mountpoint ─────────────────────────

    private bool TryValidatePort(out int port)
    {
        // Trimmed so " 8000 " parses.
        var text = TxtServerPort.Text.Trim();
        // Accepts 1–65535 only. "0", "70000" and "abc" all fail, and the out value is then not a
        // usable port.
        if (!int.TryParse(text, out port) || port is < 1 or > 65535)
        {
            MessageBox.Show(
                $"El puerto \"{text}\" no es válido. Debe ser un número entre 1 y 65535.\n\n" +
                "No se guardó ningún cambio.",
                "Puerto inválido", MessageBoxButton.OK, MessageBoxImage.Error);
            // Callers return on false before touching any setting, so a bad port leaves settings
            // unchanged.
            return false;
        }
        return true;
    }

    private bool TryValidateMount()
    {
        // Anything other than index 1 counts as Icecast, matching the saves.
        var isIcecast = CboServerType.SelectedIndex != 1;
        var mount = TxtServerMount.Text.Trim();
        // Only an empty mount is rejected. A mount without a leading "/" passes and is saved as
        // typed.
        if (isIcecast && string.IsNullOrWhiteSpace(mount))
        {
            MessageBox.Show(
                "El mountpoint no puede estar vacío para Icecast (ej. /stream).\n\n" +
                "No se guardó ningún cambio.",
                "Mountpoint inválido", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        return true;
    }

    // ── Guardar ───────────────────────────────────────────────────────────────

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // A test is in flight, or in its 3.5 s result display; saving now would race its own save
        // of the server fields.
        if (_testingConnection)
        {
            MessageBox.Show("Espera a que termine la prueba de conexión antes de guardar.",
                "Ajustes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Both checks run before any field is copied, so a failure leaves the settings object
        // untouched.
        if (!TryValidatePort(out var port)) return;
        if (!TryValidateMount()) return;

        // The fields below are written straight into the shared Current object, and Save then
        // persists it.
        var s = AppSettingsService.Instance.Current;

        // ── Emisora ───────────────────────────────────────────────────────────
        s.StationName = TxtStationName.Text.Trim();
        s.StationSlogan = TxtStationSlogan.Text.Trim();
        s.StationWebsite = TxtStationWebsite.Text.Trim();
        // With no selection the stored genre is left unchanged.
        if (CboStationGenre.SelectedItem is ComboBoxItem gi)
            s.StationGenre = gi.Tag?.ToString() ?? "Variada";

        // ── Audio ─────────────────────────────────────────────────────────────
        if (CboAudioSampleRate.SelectedItem is ComboBoxItem sri &&
            int.TryParse(sri.Tag?.ToString(), out int sr))
            s.AudioSampleRate = sr;
        // Each audio combo only overwrites its setting when the selected Tag parses as an int;
        // otherwise the previous value stays.
        if (CboAudioChannels.SelectedItem is ComboBoxItem chi &&
            int.TryParse(chi.Tag?.ToString(), out int ch))
            s.AudioChannels = ch;
        if (CboAudioBitrate.SelectedItem is ComboBoxItem bri &&
            int.TryParse(bri.Tag?.ToString(), out int br))
            s.AudioBitrate = br;

        // The cast truncates the slider's double, so 74.9 is stored as 74.
        s.MicrophoneVolume = (int)SliderMicVol.Value;
        s.MusicVolume = (int)SliderMusicVol.Value;
        // A disabled combo means no device was found, so the stored device is kept instead of the
        // placeholder text.
        if (CboMicDevice.IsEnabled && CboMicDevice.SelectedItem is string micDev)
            s.MicrophoneDevice = micDev;

        // ── Servidores ────────────────────────────────────────────────────────
        s.ActiveServerType = CboServerType.SelectedIndex == 1 ? "SHOUTcast" : "Icecast";
        s.ActiveServerHost = TxtServerHost.Text.Trim();
        // SHOUTcast always stores "/", whatever the hidden mount box holds.
        s.ActiveServerMountpoint = s.ActiveServerType == "SHOUTcast"
            ? "/"
            : TxtServerMount.Text.Trim();
        s.ActiveServerUser = TxtServerUser.Text.Trim();
        // Reads whichever control the toggle left showing, since only that one holds the latest
        // edit.
        s.ActiveServerPassword = _pwdVisible ? TxtServerPwdVisible.Text : PwdServer.Password;
        // The port comes from TryValidatePort, not a second parse of the text.
        s.ActiveServerPort = port;

        // ── Redes ─────────────────────────────────────────────────────────────
        s.FacebookStreamKey = TxtFacebookKey.Password.Trim();
        s.YouTubeStreamKey = TxtYouTubeKey.Password.Trim();
        s.TwitchStreamKey = TxtTwitchKey.Password.Trim();

        s.TikTokRtmpUrl = TxtTiktokUrl.Text.Trim();
        s.TikTokStreamKey = TxtTiktokKey.Password.Trim();

        s.InstagramRtmpUrl = TxtInstagramUrl.Text.Trim();
        s.InstagramStreamKey = TxtInstagramKey.Password.Trim();

        s.CustomRtmpName = TxtCustomRtmpName.Text.Trim();
        s.CustomRtmpUrl = TxtCustomRtmp.Text.Trim();
        s.CustomRtmpKey = TxtCustomRtmpKey.Password.Trim();

        // ── Chat ──────────────────────────────────────────────────────────────
        s.TwitchChannel = TxtChatTwitchChannel.Text.Trim();
        s.YouTubeApiKey = TxtChatYtApiKey.Text.Trim();
        s.YouTubeLiveChatId = TxtChatYtLiveChatId.Text.Trim();

        // ── Emisora ──────────────────────────────────────────────────────────
        s.PublicDirectoryListing = TogEmisoraPublica.IsChecked == true;

        // ── Biblioteca ────────────────────────────────────────────────────────
        s.AutoScanOnStartup = TogAutoScan.IsChecked == true;

        // Save persists the same object that was just mutated in place.
        AppSettingsService.Instance.Save(s);
        // Refreshes the preview from the form, which now matches what was saved.
        UpdateStreamUrlPreview();

        // The port is always 1 or more here after validation, so a blank host is what skips the
        // restart.
        if (!string.IsNullOrWhiteSpace(s.ActiveServerHost) && s.ActiveServerPort > 0)
        {
            // Stop comes before Configure so the service never polls with a half-changed endpoint.
            IcecastStatsService.Instance.Stop();
            IcecastStatsService.Instance.Configure(s.ActiveServerHost, s.ActiveServerPort, s.ActiveServerMountpoint, s.ActiveServerPassword);
            IcecastStatsService.Instance.Start();
        }

        // Only the station name is logged, not keys or passwords.
        Log.Information("Configuración guardada: {StationName}", s.StationName);
        MessageBox.Show("Configuración guardada correctamente.", "Ajustes", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Saves only the server fields, with the same validation and ordering as BtnGuardar_Click, and
    /// reports in the status line instead of a dialog. Edits on other tabs stay unsaved.
    /// </summary>
    private void BtnGuardarServidor_Click(object sender, RoutedEventArgs e)
    {
        if (_testingConnection)
        {
            MessageBox.Show("Espera a que termine la prueba de conexión antes de guardar.",
                "Ajustes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryValidatePort(out var port)) return;
        if (!TryValidateMount()) return;

        var s = AppSettingsService.Instance.Current;
        s.ActiveServerType = CboServerType.SelectedIndex == 1 ? "SHOUTcast" : "Icecast";
        s.ActiveServerHost = TxtServerHost.Text.Trim();
        // SHOUTcast stores "/" as the mountpoint, as in the full save.
        s.ActiveServerMountpoint = s.ActiveServerType == "SHOUTcast"
            ? "/"
            : TxtServerMount.Text.Trim();
        s.ActiveServerUser = TxtServerUser.Text.Trim();
        s.ActiveServerPassword = _pwdVisible ? TxtServerPwdVisible.Text : PwdServer.Password;
        s.ActiveServerPort = port;

        // Persists the shared object; fields from other tabs keep whatever values it already had.
        AppSettingsService.Instance.Save(s);
        UpdateStreamUrlPreview();

        // The stats restart is skipped only for a blank host; the validated port is always
        // positive.
        if (!string.IsNullOrWhiteSpace(s.ActiveServerHost) && s.ActiveServerPort > 0)
        {
            IcecastStatsService.Instance.Stop();
            IcecastStatsService.Instance.Configure(s.ActiveServerHost, s.ActiveServerPort, s.ActiveServerMountpoint, s.ActiveServerPassword);
            IcecastStatsService.Instance.Start();
        }

        // Success is shown inline on the server panel rather than in a message box.
        TxtServerStatus.Text = "✅  Servidor guardado";
        TxtServerStatus.Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
    }

    /// <summary>
    /// Switches between the masked and plain password controls. The current text is copied across
    /// each time so the visible control always holds the latest value.
    /// </summary>
    private void BtnTogglePwd_Click(object sender, RoutedEventArgs e)
    {
        _pwdVisible = !_pwdVisible;
        if (_pwdVisible)
        {
            // Copies before showing so the plain box does not appear empty.
            TxtServerPwdVisible.Text = PwdServer.Password;
            TxtServerPwdVisible.Visibility = Visibility.Visible;
            PwdServer.Visibility = Visibility.Collapsed;
            BtnTogglePwd.Content = "🙈";
        }
        else
        {
            // Copies back so edits made in plain view are not lost when masking again.
            PwdServer.Password = TxtServerPwdVisible.Text;
            PwdServer.Visibility = Visibility.Visible;
            TxtServerPwdVisible.Visibility = Visibility.Collapsed;
            BtnTogglePwd.Content = "👁";
        }
    }

    /// <summary>
    /// Runs one connection attempt with the form's values. It does not write any settings before
    /// the result, and on success saves the server fields and restarts the stats service. The flag
    /// and disabled button stay set until 3.5 s after the result, which also blocks both save
    /// buttons during that time.
    /// </summary>
    private async void BtnProbarConexion_Click(object sender, RoutedEventArgs e)
    {
        // Re-entrada guardada: si ya hay un test en curso (usuario martilleando
        // el botón) no se arranca una segunda conexión de prueba.
        if (_testingConnection) return;

        // Validation happens before the flag is set, so an invalid form never locks the buttons.
        if (!TryValidatePort(out int port)) return;
        if (!TryValidateMount()) return;

        // Set before the first await so a second click or a save sees it at once.
        _testingConnection = true;
        BtnProbarConexion.IsEnabled = false;
        BtnProbarConexion.Content = "⏳  Conectando...";
        TxtServerStatus.Text = "⏳  Probando conexión...";
        TxtServerStatus.Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));

        // Values are captured now, so edits made while the test runs do not change what is tested
        // or saved.
        var host = TxtServerHost.Text.Trim();
        var user = TxtServerUser.Text.Trim();
        var pwd = _pwdVisible ? TxtServerPwdVisible.Text : PwdServer.Password;
        var serverType = CboServerType.SelectedIndex == 1 ? "SHOUTcast" : "Icecast";
        // SHOUTcast is tested with "/", matching what the saves store.
        var mount = serverType == "SHOUTcast" ? "/" : TxtServerMount.Text.Trim();

        // A blank host undoes every UI change made above and clears the flag before returning.
        if (string.IsNullOrWhiteSpace(host))
        {
            TxtServerStatus.Text = "⚠  Completa los campos primero";
            TxtServerStatus.Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
            BtnProbarConexion.Content = "🔌  Probar Conexión";
            BtnProbarConexion.IsEnabled = true;
            _testingConnection = false;
            return;
        }

        var success = false;
        // The message shown if the service never reports anything.
        var lastStatus = "Sin respuesta del servidor";

        // A fresh service instance per test, separate from any live broadcast connection.
        var svc = new IcecastService();
        // Both events keep only the latest message, so the status shows the last thing the service
        // reported.
        svc.StatusChanged += msg => lastStatus = msg;
        svc.ErrorOccurred += msg => lastStatus = msg;

        try
        {
            // Un único intento de handshake para que un host accesible pero
            // sin servidor escuchando falle rápido en la UI.
            success = await svc.ConnectAsync(host, port, mount, pwd, user, "audio/mpeg", serverType,
                maxAttempts: 1, retryDelayMs: 2500);
        }
        catch (Exception ex)
        {
            // Any exception from the connect call counts as a failure, and its message is shown.
            success = false;
            lastStatus = ex.Message;
        }
        finally
        {
            var reason = lastStatus; // Dispose (Disconnect) avisa "Desconectado": se guarda la razón del servidor
            // Dispose runs on every path, success or not.
            svc.Dispose();
            lastStatus = reason;
        }

        // Success saves the values captured before the test, not the current form contents.
        if (success)
        {
            // Guarda host/puerto/mountpoint/credenciales ya validados por la
            // prueba, para no obligar al usuario a guardar a mano después de una
            // prueba exitosa.
            var savedSettings = AppSettingsService.Instance.Current;
            // Only the six server fields are written; other tabs' edits stay unsaved.
            savedSettings.ActiveServerType = serverType;
            savedSettings.ActiveServerHost = host;
            savedSettings.ActiveServerMountpoint = mount;
            savedSettings.ActiveServerUser = user;
            savedSettings.ActiveServerPassword = pwd;
            savedSettings.ActiveServerPort = port;
            // Persisted before the stats service is restarted with the same values.
            AppSettingsService.Instance.Save(savedSettings);

            IcecastStatsService.Instance.Stop();
            IcecastStatsService.Instance.Configure(host, port, mount, pwd);
            IcecastStatsService.Instance.Start();

            TxtServerStatus.Text = "✅  Conectado y guardado correctamente";
            TxtServerStatus.Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));
            BtnProbarConexion.Content = "✅  ¡Conexión OK!";
        }
        else
        {
            // The failure reason is the last service message or exception text.
            TxtServerStatus.Text = $"❌  {lastStatus}";
            TxtServerStatus.Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
            BtnProbarConexion.Content = "❌  Error de conexión";
        }

        // Leaves the result on the button for 3.5 s; the guard flag stays set until the reset
        // below.
        await Task.Delay(3500);
        BtnProbarConexion.Content = "🔌  Probar Conexión";
        BtnProbarConexion.IsEnabled = true;
        _testingConnection = false;
    }

    /// <summary>
    /// Reloads every field on every tab from Current, discarding all unsaved edits, not only the
    /// server ones.
    /// </summary>
    private void BtnCancelarServidor_Click(object sender, RoutedEventArgs e) => LoadSettings();

    // ── Selector de imagen de emisora ────────────────────────────────────────

    private void BtnCambiarImagen_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Seleccionar Imagen de la Emisora",
            Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.webp;*.bmp|Todos|*.*"
        };
        // Cancelling the dialog leaves the saved path unchanged.
        if (dlg.ShowDialog() != true) return;

        // Se persiste la ruta aquí (no al pulsar Guardar) para que la vista
        // previa funcione al instante sin un paso extra.
        var s = AppSettingsService.Instance.Current;
        // Only this one field is changed before Save; other edits on the form stay unsaved.
        s.StationLogoPath = dlg.FileName;
        AppSettingsService.Instance.Save(s);
        // Shows the new image straight away from the stored path.
        LoadLogoPreview(s.StationLogoPath);

        MessageBox.Show("Imagen guardada. Por ahora solo se usa como vista previa en esta pantalla.",
            "Imagen de Emisora", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows the image at path, or the placeholder text when the path is blank, the file is
    /// missing, or decoding throws. Exactly one of the two is visible afterwards.
    /// </summary>
    private void LoadLogoPreview(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ImgLogoPreview.Visibility = Visibility.Collapsed;
            TxtLogoPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // An absolute Uri is required; a relative stored path makes the constructor throw,
            // which the catch turns into the placeholder.
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad; // libera el archivo
            // With OnLoad, decoding happens here, so a bad file throws inside this try.
            bmp.EndInit();
            ImgLogoPreview.Source = bmp;
            ImgLogoPreview.Visibility = Visibility.Visible;
            TxtLogoPlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any failure resets to the placeholder, leaving Source as it was but hidden.
            ImgLogoPreview.Visibility = Visibility.Collapsed;
            TxtLogoPlaceholder.Visibility = Visibility.Visible;
        }
    }

    // ── Restablecer ───────────────────────────────────────────────────────────

    private void BtnRestablecer_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation first; anything other than Yes leaves settings untouched.
        var result = MessageBox.Show("¿Restablecer todos los ajustes a los valores predeterminados?",
            "Restablecer", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        // Persists a new default AppSettings, and then the form is refilled from
        // AppSettingsService.Instance.Current.
        AppSettingsService.Instance.Save(new StreamBoss.Models.AppSettings());
        // LoadSettings also rebuilds the folder list and the microphone list.
        LoadSettings();
        MessageBox.Show("Ajustes restablecidos.", "Ajustes", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── Handlers de sliders ───────────────────────────────────────────────────────

    private void SliderMicVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against the handler running before the label field is assigned, as during XAML
        // loading.
        if (TxtMicVolLabel == null) return;
        // The label shows the truncated integer percentage.
        TxtMicVolLabel.Text = $"{(int)e.NewValue}%";
        // Lo aplica en vivo desde el slider. El valor también se persiste al
        // pulsar "Guardar" (BtnGuardar_Click lee SliderMicVol.Value).
        MicrophoneService.Instance.Gain = MicrophoneService.VolumePercentToGain((int)e.NewValue);
    }

    /// <summary>
    /// Same guard as the microphone slider above.
    /// </summary>
    private void SliderMusicVol_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtMusicVolLabel == null) return;
        // Label and engine volume both use the same slider value.
        TxtMusicVolLabel.Text = $"{(int)e.NewValue}%";
        // Aplica en vivo el volumen del canal de música del motor de radio.
        RadioEngineService.Instance.MusicVolume = (float)(e.NewValue / 100.0);
    }

    // ── Biblioteca: UI de carpetas escaneadas ─────────────────────────────────

    private void RenderFolderList()
    {
        // Always rebuilt from scratch, so removes and adds show up immediately.
        FolderList.Children.Clear();
        var settings = AppSettingsService.Instance.Current;

        // Music rows come before video rows; each row carries its own list for removal.
        foreach (var folder in settings.MusicFolders)
            FolderList.Children.Add(BuildFolderRow(folder, "🎵", isMusic: true));

        foreach (var folder in settings.VideoFolders)
            FolderList.Children.Add(BuildFolderRow(folder, "🎬", isMusic: false));

        // The hint line appears only when both lists are empty.
        if (FolderList.Children.Count == 0)
        {
            FolderList.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Sin carpetas configuradas. Añade una carpeta de música o video.",
                Foreground = System.Windows.Application.Current.TryFindResource("BrTextMuted") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Gray,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }
    }

    /// <summary>
    /// Builds one row: an icon, the path (plus a "not found" line when the folder is missing), and
    /// a remove button. Existence is checked once, when the row is built.
    /// </summary>
    private Border BuildFolderRow(string path, string icon, bool isMusic)
    {
        var exists = Directory.Exists(path);

        var border = new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            Background = new WinMedia.SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x35))
        };

        var grid = new Grid();
        // Auto, star, auto: the star column takes the remaining width so a long path is trimmed
        // with an ellipsis instead of pushing the button out.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconTxt = new TextBlock { Text = icon, FontSize = 16, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(iconTxt, 0);
        grid.Children.Add(iconTxt);

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock
        {
            Text = path,
            Foreground = exists
                ? new WinMedia.SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xF8))
                : new WinMedia.SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Missing folders stay listed with a warning; the scan skips them through its
        // Directory.Exists filter.
        if (!exists)
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = "Carpeta no encontrada",
                Foreground = new WinMedia.SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                FontSize = 10
            });
        }
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var removeBtn = new Button
        {
            Content = "✕",
            Width = 26, Height = 26, FontSize = 11,
            Background = WinMedia.Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = new WinMedia.SolidColorBrush(Color.FromArgb(0xA0, 0xEF, 0x44, 0x44)),
            ToolTip = "Quitar carpeta",
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The handler captures this row's path and list choice, removes the path from that list,
        // saves, and then re-renders all rows.
        removeBtn.Click += (_, _) =>
        {
            var s = AppSettingsService.Instance.Current;
            if (isMusic) s.MusicFolders.Remove(path);
            else s.VideoFolders.Remove(path);
            AppSettingsService.Instance.Save(s);
            RenderFolderList();
        };
        // The remove button sits in the last auto-width column.
        Grid.SetColumn(removeBtn, 2);
        grid.Children.Add(removeBtn);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Both buttons share AddFolder, differing only in which list receives the folder.
    /// </summary>
    private void BtnAddMusicFolder_Click(object sender, RoutedEventArgs e) => AddFolder(isMusic: true);
    private void BtnAddVideoFolder_Click(object sender, RoutedEventArgs e) => AddFolder(isMusic: false);

    /// <summary>
    /// Lets the user pick one folder and appends it to the music or video list, then saves and
    /// re-renders. Choosing a folder already in that list, compared case-insensitively, does
    /// nothing.
    /// </summary>
    private void AddFolder(bool isMusic)
    {
        var dlg = new OpenFolderDialog
        {
            Title = isMusic ? "Seleccionar Carpeta de Música" : "Seleccionar Carpeta de Video",
            Multiselect = false
        };
        // Cancelling the picker adds nothing.
        if (dlg.ShowDialog() != true) return;

        var folder = dlg.FolderName;
        var s = AppSettingsService.Instance.Current;
        var list = isMusic ? s.MusicFolders : s.VideoFolders;
        // A duplicate returns silently; the same folder may still be in the other list.
        if (list.Contains(folder, StringComparer.OrdinalIgnoreCase)) return;

        list.Add(folder);
        AppSettingsService.Instance.Save(s);
        RenderFolderList();
    }

    /// <summary>
    /// Scans the existing configured folders, collects songs and videos in memory, and then upserts
    /// them in batches. Progress is shown every 50 songs or 20 videos. The shared scan guard is
    /// released in finally, including on the early "no folders" return.
    /// </summary>
    private async void BtnScanNow_Click(object sender, RoutedEventArgs e)
    {
        // Single-instance guard: bails out entirely (no cancel of the other
        // scan) if a library scan is already running, so a user click during
        // startup can't clobber the background pass.
        if (!AppState.TryBeginLibraryScan())
        {
            TxtScanStatus.Text = "Ya hay un escaneo de biblioteca en curso (auto-scan de arranque). Espera a que termine.";
            return;
        }

        // A scan started earlier from this page but still running gets
        // cancelled here rather than left racing a newly chosen config.
        _scanCts?.Cancel();
        // Disposed right after Cancel because this handler replaces it with a new source.
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        // The button is disabled for the whole run and re-enabled in finally.
        BtnScanNow.IsEnabled = false;
        TxtScanStatus.Text = "Preparando escaneo...";

        try
        {
            var settings = AppSettingsService.Instance.Current;
            // Missing folders are dropped and exact duplicates removed. Distinct uses the default
            // case-sensitive comparison, unlike AddFolder.
            var folders = settings.MusicFolders.Concat(settings.VideoFolders)
                                   .Where(Directory.Exists)
                                   .Distinct()
                                   .ToList();

            // With no usable folder it returns, and finally still ends the scan guard and
            // re-enables the button.
            if (folders.Count == 0)
            {
                TxtScanStatus.Text = "Agrega al menos una carpeta primero.";
                return;
            }

            int audio = 0, video = 0;
            var db = new DatabaseService("");
            var scanner = new MediaScannerService();
            var songs = new List<StreamBoss.Models.Song>();
            var videos = new List<StreamBoss.Models.VideoFile>();

            // Results are collected here and written afterwards through
            // DatabaseService.UpsertSongBatch/UpsertVideoBatch.
            scanner.SongFound += song =>
            {
                // The lambdas share the audio and video counters, so each progress message shows
                // both totals.
                songs.Add(song);
                // Throttles UI updates to every 50th song; the counter increments on every song.
                if (++audio % 50 == 0) Dispatcher.InvokeAsync(() => TxtScanStatus.Text = $"🎵 {audio}  🎬 {video}  encontrados...");
            };
            scanner.VideoFound += v =>
            {
                videos.Add(v);
                if (++video % 20 == 0) Dispatcher.InvokeAsync(() => TxtScanStatus.Text = $"🎵 {audio}  🎬 {video}  encontrados...");
            };

            foreach (var folder in folders)
            {
                // Cancellation is checked before each folder; the current folder's scan gets the
                // token too.
                if (ct.IsCancellationRequested) break;

                Dispatcher.InvokeAsync(() => TxtScanStatus.Text = $"Escaneando: {Path.GetFileName(folder)}...");
                await scanner.ScanFolderAsync(folder, ct);
            }

            // Results are discarded when cancelled, and nothing is written when nothing was found.
            if (!ct.IsCancellationRequested && (songs.Count > 0 || videos.Count > 0))
            {
                Dispatcher.InvokeAsync(() => TxtScanStatus.Text = "Guardando en biblioteca...");
                // La escritura a SQLite es sincrónica/bloqueante — se hace
                // fuera del hilo de la UI.
                await Task.Run(() =>
                {
                    if (songs.Count > 0) db.UpsertSongBatch(songs);
                    if (videos.Count > 0) db.UpsertVideoBatch(videos);
                }, ct);
            }

            // The totals shown are everything found in this run.
            TxtScanStatus.Text = ct.IsCancellationRequested
                ? "Escaneo cancelado."
                : $"✅  {audio} audio · {video} video añadidos a la biblioteca.";
        }
        catch (Exception ex)
        {
            // Logged with the exception; the status line shows only its message.
            Log.Error(ex, "SettingsView: fallo durante el escaneo de biblioteca");
            TxtScanStatus.Text = $"❌  Error durante el escaneo: {ex.Message}";
        }
        finally
        {
            // Always releases the guard taken by TryBeginLibraryScan, so a failed scan does not
            // block later scans.
            AppState.EndLibraryScan();
            BtnScanNow.IsEnabled = true;
        }
    }
}
