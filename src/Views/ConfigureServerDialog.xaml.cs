/*
 * Modal dialog that edits streaming-server settings, pre-filled from the given settings, and saves
 * only after a test connection succeeds. Saving validates the fields and opens a throwaway
 * IcecastService connection, then closes it at once. On success it writes the values into the
 * shared settings, persists them, and restarts the stats service with the new endpoint before
 * closing with DialogResult true. While the test is running, cancel and the Return key do nothing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views
{
    public partial class ConfigureServerDialog : Window
    {
        /// <summary>
        /// Set only on a successful save; stays null after cancel.
        /// </summary>
        public AppSettings? ResultSettings { get; private set; }
        private bool _pwdVisible    = false;
        /// <summary>
        /// True only while the test connection is being awaited; blocks cancel and Return.
        /// </summary>
        private bool _testingConnection = false;

        public ConfigureServerDialog(AppSettings current)
        {
            InitializeComponent();

            // Pre-fill with existing values or defaults
            CboServerType.SelectedIndex = current.ActiveServerType == "SHOUTcast" ? 1 : 0;
            // A blank host or "localhost" is replaced by a default host; a port of 0 or less falls
            // back to 8000, a blank mount to "/stream" and a blank user to "source".
            TxtHost.Text = string.IsNullOrWhiteSpace(current.ActiveServerHost) || current.ActiveServerHost == "localhost"
                          ? "stream.radio.example" : current.ActiveServerHost;
            TxtPort.Text = current.ActiveServerPort > 0 ? current.ActiveServerPort.ToString() : "8000";
            TxtMount.Text = string.IsNullOrWhiteSpace(current.ActiveServerMountpoint)
                           ? "/stream" : current.ActiveServerMountpoint;
            TxtUser.Text = string.IsNullOrWhiteSpace(current.ActiveServerUser) ? "source" : current.ActiveServerUser;
            // The password is copied as is, with no default.
            PwdServer.Password   = current.ActiveServerPassword;

            // Called explicitly so the mount panel matches the initial server type.
            UpdateMountVisibility();
        }

        // Drag window by header
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { }
        }

        // Enter key closes the dialog (when not testing)
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return goes to the cancel handler, closing with DialogResult false, unless a test is
            // running.
            if (e.Key == Key.Return && !_testingConnection)
                BtnCancelar_Click(sender, new RoutedEventArgs());
        }

        private void CboServerType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => UpdateMountVisibility();

        private void UpdateMountVisibility()
        {
            // Guards against the selection handler running before the named panel exists.
            if (PanelMount == null) return;
            // Index 1 is the type without a mount point, so the mount field is hidden for it.
            bool isShoutcast = CboServerType.SelectedIndex == 1;
            PanelMount.Visibility = isShoutcast ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnTogglePwd_Click(object sender, RoutedEventArgs e)
        {
            // The password lives in whichever control is shown; each toggle copies it into the
            // control being revealed, so edits in either survive switching.
            _pwdVisible = !_pwdVisible;
            if (_pwdVisible)
            {
                TxtPwdVisible.Text       = PwdServer.Password;
                TxtPwdVisible.Visibility = Visibility.Visible;
                PwdServer.Visibility     = Visibility.Collapsed;
                BtnTogglePwd.Content     = "🙈";
            }
            else
            {
                PwdServer.Password       = TxtPwdVisible.Text;
                PwdServer.Visibility     = Visibility.Visible;
                TxtPwdVisible.Visibility = Visibility.Collapsed;
                BtnTogglePwd.Content     = "👁";
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (_testingConnection) return;
            // Setting DialogResult closes a window shown as a dialog.
            DialogResult = false;
        }

        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            string host = TxtHost.Text.Trim();
            string user = TxtUser.Text.Trim();
            // Reads the password from whichever control is currently active.
            string pwd  = _pwdVisible ? TxtPwdVisible.Text : PwdServer.Password;
            // Non-numeric input parses to 0, which fails the range check below.
            int    port = int.TryParse(TxtPort.Text.Trim(), out int p) ? p : 0;
            string serverType = CboServerType.SelectedIndex == 1 ? "SHOUTcast" : "Icecast";

            // SHOUTcast always uses "/", so the mount-required check applies only to Icecast.
            string mount = serverType == "SHOUTcast" ? "/" : TxtMount.Text.Trim();

            // Example: port "70000" parses but exceeds 65535, so the warning shows and no
            // connection is tried.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535
                || (serverType == "Icecast" && string.IsNullOrWhiteSpace(mount))
                || string.IsNullOrWhiteSpace(pwd))
            {
                TxtStatus.Text       = "⚠  Completa el servidor, un puerto válido (1-65535) y la contraseña";
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
                return;
            }

            // Show testing state
            BtnGuardar.IsEnabled = false;
            TxtBtnGuardar.Text   = "Conectando...";
            TxtStatus.Text       = "⏳  Probando conexión con el servidor...";
            TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
            // Set before the first await, so cancel and Return are blocked for the whole test.
            _testingConnection   = true;

            // Try real connection
            bool connected = false;
            string lastStatus = "Sin respuesta del servidor";
            // The throwaway service's status and error events overwrite lastStatus, so the most
            // recent message becomes the failure text.
            var tempService = new IcecastService();

            tempService.StatusChanged += msg => lastStatus = msg;
            tempService.ErrorOccurred += msg => lastStatus = msg;

            try
            {
                // The connection exists only to prove the settings work, so it is closed right
                // after success.
                connected = await tempService.ConnectAsync(host, port, mount, pwd, user, "audio/mpeg", serverType, 1, 6, 2500);
                tempService.Disconnect();
            }
            catch (Exception ex)
            {
                connected = false;
                lastStatus = ex.Message;
            }
            finally
            {
                // Runs on every path, including exceptions, so the service is disposed and the
                // testing flag cleared.
                tempService.Dispose();
                _testingConnection = false;
            }

            if (!connected)
            {
                TxtStatus.Text       = "❌  " + lastStatus;
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                // Re-enabling the button and restoring its label lets the user edit and retry.
                BtnGuardar.IsEnabled = true;
                TxtBtnGuardar.Text   = "Guardar y salir al aire";
                return;
            }

            // Connection successful — save
            var s = StreamBoss.Services.AppSettingsService.Instance.Current;
            s.ActiveServerType       = serverType;
            s.ActiveServerHost       = host;
            s.ActiveServerMountpoint = mount;
            s.ActiveServerUser       = user;
            s.ActiveServerPassword   = pwd;
            s.ActiveServerPort       = port;
            // Values go into the shared Current instance and are then persisted.
            StreamBoss.Services.AppSettingsService.Instance.Save(s);

            // The stats service is stopped, reconfigured and restarted so it polls the new
            // endpoint.
            IcecastStatsService.Instance.Stop();
            IcecastStatsService.Instance.Configure(host, port, mount, pwd);
            IcecastStatsService.Instance.Start();

            ResultSettings = s;
            // Set last, after settings and the stats service are updated, since it closes the
            // dialog.
            DialogResult   = true;
        }
    }
}
