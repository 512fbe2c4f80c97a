/*
 * Main window code-behind that restores and saves its bounds through the shared settings object,
 * reacts to three static application-state events, and runs three overlay panels (search,
 * notifications, donations) so that opening one hides the others. Notifications are kept
 * newest-first in an in-memory list capped at 50. That list is rendered into the panel only when
 * the panel opens or is cleared, while a badge shows the count. Search matches a fixed list of
 * page labels and navigates through the view model's command. Two small XAML value converters
 * follow the window class.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StreamBoss.ViewModels;
using StreamBoss.Services;

namespace StreamBoss
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Newest-first notification texts, each prefixed with the local time as HH:mm; trimmed to
        /// 50 by AddNotification and emptied only by the clear button.
        /// </summary>
        private readonly List<string> _notifications = new();

        public MainWindow()
        {
            // Must run first so named controls exist; the restore call then overrides any size and
            // position set in XAML.
            InitializeComponent();
            RestoreWindowState();
            // These are static events, so the Closed handler unsubscribes; otherwise the static
            // events would keep referencing and calling this window after it closes.
            AppState.NowPlayingChanged += OnNowPlayingChanged;
            AppState.StatsRefreshed    += OnStatsRefreshed;
            AppState.ViewChanged       += OnViewChanged;
            // Saving on Closing reads the bounds while the window is still open.
            Closing += (_, _) => SaveWindowState();
            Closed  += (_, _) =>
            {
                AppState.NowPlayingChanged -= OnNowPlayingChanged;
                AppState.StatsRefreshed    -= OnStatsRefreshed;
                AppState.ViewChanged       -= OnViewChanged;
            };
        }

        /// <summary>
        /// Applies saved bounds only when the saved size is plausible and still overlaps the
        /// virtual desktop; any exception falls back to a maximized window.
        /// </summary>
        private void RestoreWindowState()
        {
            try
            {
                var s = StreamBoss.Services.AppSettingsService.Instance.Current;
                // Sizes of 200 by 150 or less are treated as never saved, so the XAML size and
                // startup location stay.
                if (s.WindowWidth > 200 && s.WindowHeight > 150)
                {
                    double screenW = SystemParameters.VirtualScreenWidth;
                    double screenH = SystemParameters.VirtualScreenHeight;
                    double screenL = SystemParameters.VirtualScreenLeft;
                    double screenT = SystemParameters.VirtualScreenTop;

                    // Only restore position if the monitor is still present
                    bool onScreen = s.WindowLeft + 80 < screenL + screenW
                                 && s.WindowLeft + s.WindowWidth - 80 > screenL
                                 && s.WindowTop >= screenT - 1
                                 && s.WindowTop + 40 < screenT + screenH;

                    // The test needs 80 pixels of the window horizontally inside the desktop and
                    // the top edge within it. Example: desktop 0 to 1920 wide, saved Left 1900:
                    // 1900 + 80 = 1980 is not less than 1920, so the position is not restored.
                    if (onScreen)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual;
                        Left   = s.WindowLeft;
                        Top    = s.WindowTop;
                        Width  = s.WindowWidth;
                        Height = s.WindowHeight;
                    }
                }
                // Applied even when the bounds were rejected, so a window closed maximized reopens
                // maximized.
                WindowState = s.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
            }
            catch { WindowState = WindowState.Maximized; }
        }

        /// <summary>
        /// Only updates the in-memory settings object; this method makes no Save call.
        /// </summary>
        private void SaveWindowState()
        {
            try
            {
                var s = StreamBoss.Services.AppSettingsService.Instance.Current;
                s.WindowMaximized = WindowState == WindowState.Maximized;
                // When maximized or minimized, Left/Top/Width/Height describe that state, so
                // RestoreBounds supplies the normal rectangle to reopen with.
                var rb = WindowState == WindowState.Normal
                    ? new Rect(Left, Top, Width, Height)
                    : RestoreBounds;
                // Same 200 by 150 floor as restore, so an empty or tiny rectangle never overwrites
                // stored bounds.
                if (rb.Width > 200 && rb.Height > 150)
                {
                    s.WindowLeft   = rb.Left;
                    s.WindowTop    = rb.Top;
                    s.WindowWidth  = rb.Width;
                    s.WindowHeight = rb.Height;
                }
            }
            catch { }
        }

        // Forward mouse wheel from nav ListBox to its parent ScrollViewer
        private void NavList_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Already-handled wheel events are left alone.
            if (e.Handled) return;
            // Marking handled stops the ListBox's own scrolling from taking the wheel; a new wheel
            // event with the same delta is raised on the nearest ancestor ScrollViewer instead, so
            // the whole nav column scrolls.
            e.Handled = true;
            var parent = FindAncestor<ScrollViewer>(sender as DependencyObject);
            parent?.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent
            });
        }

        /// <summary>
        /// Starts at the element's parent, so the element itself is never returned even if it is a
        /// T; null input or no matching ancestor gives null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            d = d == null ? null : VisualTreeHelper.GetParent(d);
            while (d != null && d is not T) d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        // ==================== SEARCH ====================
        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Toggles search and always hides the other two panels; focus moves to the input only
            // when opening.
            bool show = PanelSearch.Visibility == Visibility.Visible;
            PanelSearch.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            PanelNotifications.Visibility = Visibility.Collapsed;
            PanelDonaciones.Visibility    = Visibility.Collapsed;
            if (!show) TxtSearchInput.Focus();
        }

        private void TxtSearchInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchResults.Children.Clear();
            // Case-insensitive substring match on the trimmed query; under two characters shows
            // nothing, not even the empty-result text.
            string q = TxtSearchInput.Text.Trim().ToLower();
            if (q.Length < 2) return;

            // Each pair is a display label and the item id passed to NavigateCommand.
            var pages = new[] {
                ("Estudio", "Estudio"), ("Canales TV", "TvVideo"), ("Biblioteca", "MediaLibrary"),
                ("Estadísticas", "Statistics"), ("Oyentes", "Listeners"), ("Peticiones", "Requests"),
                ("Redes Sociales", "SocialMedia"), ("Video Player", "VideoPlayer"),
                ("Control Remoto", "RemoteControl"), ("Dashboard", "Dashboard"), ("Ajustes", "Settings")
            };
            int count = 0;
            foreach (var (label, itemId) in pages)
            {
                if (!label.ToLower().Contains(q)) continue;
                var captId = itemId;
                var btn = new System.Windows.Controls.Button
                {
                    Content = label, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 4),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 22, 42)),
                    Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
                };
                // Closes the panel, then navigates; if DataContext is not a MainViewModel, the
                // click only closes the panel.
                btn.Click += (_, _) =>
                {
                    PanelSearch.Visibility = Visibility.Collapsed;
                    (DataContext as MainViewModel)?.NavigateCommand.Execute(captId);
                };
                SearchResults.Children.Add(btn);
                // Stops at six results. Example: "es" matches Estudio, Canales TV, Estadísticas,
                // Oyentes, Peticiones and Redes Sociales, then breaks before checking the rest.
                if (++count >= 6) break;
            }
            // Shown only when the query is long enough yet matched no label.
            if (count == 0)
                SearchResults.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Sin resultados", FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(100, 160, 160, 200)),
                    Margin = new Thickness(0, 4, 0, 0)
                });
        }

        // ==================== NOTIFICATIONS ====================
        private void BtnNotifications_Click(object sender, RoutedEventArgs e)
        {
            // Opening hides the badge and rebuilds the list; closing leaves it as is.
            bool show = PanelNotifications.Visibility == Visibility.Visible;
            PanelNotifications.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            PanelSearch.Visibility        = Visibility.Collapsed;
            PanelDonaciones.Visibility    = Visibility.Collapsed;
            if (!show)
            {
                NotifBadge.Visibility = Visibility.Collapsed;
                RenderNotifications();
            }
        }

        private void BtnClearNotifs_Click(object sender, RoutedEventArgs e)
        {
            // Re-rendering after clearing makes the empty-state text appear.
            _notifications.Clear();
            RenderNotifications();
        }

        private void RenderNotifications()
        {
            // Rebuilds every row from scratch on each call; the empty-state text is visible only
            // when the list has no entries.
            NotifList.Children.Clear();
            TxtNoNotifs.Visibility = _notifications.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var n in _notifications)
            {
                var tb = new System.Windows.Controls.TextBlock
                {
                    Text = n, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap
                };
                var border = new Border
                {
                    Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6),
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromRgb(22, 22, 42)),
                    Child = tb
                };
                NotifList.Children.Add(border);
            }
        }

        private void AddNotification(string message)
        {
            // Inserting at index 0 keeps newest first; once the count passes 50, the oldest (last)
            // entry is dropped.
            _notifications.Insert(0, $"[{DateTime.Now:HH:mm}] {message}");
            if (_notifications.Count > 50) _notifications.RemoveAt(_notifications.Count - 1);
            // The badge update goes through the dispatcher so it runs on the UI thread, while the
            // list itself is changed on the calling thread. An open panel is not re-rendered here.
            // Example: 12 entries show "9+" and 3 show "3".
            Dispatcher.InvokeAsync(() =>
            {
                NotifBadge.Visibility = Visibility.Visible;
                NotifCount.Text = _notifications.Count > 9 ? "9+" : _notifications.Count.ToString();
            });
        }

        // ==================== DONATIONS ====================
        private void BtnDonaciones_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle pattern as search; both copy labels reset to their idle text each time
            // this button is pressed.
            bool show = PanelDonaciones.Visibility == Visibility.Visible;
            PanelDonaciones.Visibility    = show ? Visibility.Collapsed : Visibility.Visible;
            PanelSearch.Visibility        = Visibility.Collapsed;
            PanelNotifications.Visibility = Visibility.Collapsed;
            TxtCopyNequiLabel.Text  = "Copiar";
            TxtCopyPaypalLabel.Text = "Copiar";
        }

        private void BtnCloseDonaciones_Click(object sender, RoutedEventArgs e)
            => PanelDonaciones.Visibility = Visibility.Collapsed;

        private System.Windows.Threading.DispatcherTimer? _copyNequiTimer;
        private System.Windows.Threading.DispatcherTimer? _copyPaypalTimer;

        /// <summary>
        /// Copies a fixed value and shows a confirmation that reverts after two seconds. Any
        /// running timer is stopped first, so rapid clicks restart the countdown instead of letting
        /// an older timer revert the label early. Clipboard errors are ignored.
        /// </summary>
        private void BtnCopyNequi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("3000000000");
                TxtCopyNequiLabel.Text = "✓ Copiado";
                _copyNequiTimer?.Stop();
                _copyNequiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _copyNequiTimer.Tick += (_, _) => { TxtCopyNequiLabel.Text = "Copiar"; _copyNequiTimer?.Stop(); };
                _copyNequiTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as the previous handler, with its own label and timer.
        /// </summary>
        private void BtnCopyPaypalEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("donaciones@radio.example");
                TxtCopyPaypalLabel.Text = "✓ Copiado";
                _copyPaypalTimer?.Stop();
                _copyPaypalTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _copyPaypalTimer.Tick += (_, _) => { TxtCopyPaypalLabel.Text = "Copiar"; _copyPaypalTimer?.Stop(); };
                _copyPaypalTimer.Start();
            }
            catch { }
        }

        private void BtnOpenPayPal_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the OS open the web address with the default handler; failures
            // are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://www.paypal.me/exampleradio", UseShellExecute = true }); }
            catch { }
        }

        // ==================== EVENTS ====================
        private void OnNowPlayingChanged()
        {
            // Blank titles add no notification; the artist is appended as is, even if empty.
            string title = StreamBoss.Services.AppState.NowPlayingTitle;
            if (string.IsNullOrWhiteSpace(title)) return;
            AddNotification($"Ahora: {title} — {StreamBoss.Services.AppState.NowPlayingArtist}");
        }

        private void OnStatsRefreshed()
        {
            int listeners = StreamBoss.Services.AppState.Listeners;
            // Added only while the list is empty, so repeated stats refreshes do not flood it.
            if (listeners > 0 && _notifications.Count == 0)
                AddNotification($"Servidor activo — {listeners} oyentes conectados");
        }

        private void OnViewChanged()
        {
            // Any view change closes all three overlay panels.
            PanelDonaciones.Visibility    = Visibility.Collapsed;
            PanelSearch.Visibility        = Visibility.Collapsed;
            PanelNotifications.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Converts bool to Visibility (inverted)</summary>
    public class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Collapsed only for a boxed true; false, null or any non-bool gives Visible.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>Converts null/empty to Collapsed</summary>
    public class NullToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Visible only for a non-empty string, whitespace included; null, empty or non-string
        /// values give Collapsed.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => value is string s && !string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
