/*
 * Shows one live chat feed for Twitch, YouTube and Facebook in a WPF view, with platform filters,
 * counters and basic moderation. ChatService raises MessageReceived and StatusChanged events. Both
 * handlers queue their work on the UI thread through the Dispatcher. There, OnMessageReceived
 * updates the counters, builds a bubble with BuildMessage and appends it to MessageList, and
 * OnChatStatusChanged repaints the connect buttons and status dots. Each chat bubble carries a
 * ChatUserTag, which the platform tabs and the highlighted-only toggle read to recompute
 * visibility of bubbles already listed. Clicking a bubble sets _selectedUser, which the moderation
 * buttons require before they act.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using StreamBoss.Services;
using StreamBoss.Models;
using ChatMessage = StreamBoss.Services.ChatMessage;

namespace StreamBoss.Views.LiveChat
{
    public partial class LiveChatView : UserControl
    {
        /// <summary>
        /// Current platform filter. "All" turns filtering off; any other value must equal a
        /// message's Platform string exactly for ShouldShow to pass.
        /// </summary>
        private string _activePlatform = "All";
        /// <summary>
        /// User name of the clicked bubble. Empty means nothing is selected, and the moderation
        /// buttons refuse to act.
        /// </summary>
        private string _selectedUser  = "";

        /// <summary>
        /// Running counters kept since the view was constructed and never reset. A message whose
        /// Platform matches none of the three names raises only _totalCount.
        /// </summary>
        private int _totalCount;
        private int _twitchCount;
        private int _ytCount;
        private int _fbCount;
        /// <summary>
        /// Counts first appearances in _seenUsers, so it keeps growing after that set is cleared
        /// and can exceed the number of names the set currently holds.
        /// </summary>
        private int _uniqueUsers;
        /// <summary>
        /// Size cap for _seenUsers and _highlighted. Once a set grows past it, the set is emptied
        /// entirely rather than trimmed.
        /// </summary>
        private const int MaxTrackedUsers = 5_000;

        /// <summary>
        /// Case-insensitive, so "Bob" and "bob" count as one unique user.
        /// </summary>
        private readonly HashSet<string> _seenUsers    = new(StringComparer.OrdinalIgnoreCase);
        private bool                     _onlyHighlighted;
        /// <summary>
        /// Users marked through BtnDestacar_Click. Also case-insensitive, and read by the
        /// highlighted-only filter.
        /// </summary>
        private readonly HashSet<string> _highlighted  = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Arrival times of recent messages, oldest at the front. Its count is shown as messages
        /// per minute.
        /// </summary>
        private readonly Queue<DateTime> _msgTimes     = new();

        /// <summary>
        /// Selected bubble and the brush to restore on it when another bubble is clicked. Each
        /// bubble has its own color, so its resting brush has to be kept alongside it.
        /// </summary>
        private Border?          _lastClicked;
        private SolidColorBrush? _lastClickedNormal;

        public LiveChatView()
        {
            InitializeComponent();

            // The handlers are attached to static events, so ChatService keeps referencing this
            // view until Unloaded detaches them.
            ChatService.MessageReceived += OnMessageReceived;
            ChatService.StatusChanged   += OnChatStatusChanged;

            // Pre-fill campos con datos guardados
            var settings = AppSettingsService.Instance.Current;
            // Saved settings only prefill the inputs, and nothing connects until a connect button
            // is clicked. The Facebook fields are not prefilled.
            TxtTwitchChannel.Text = settings.TwitchChannel;
            TxtYtApiKey.Text      = settings.YouTubeApiKey;
            TxtYtChatId.Text      = settings.YouTubeLiveChatId;

            // Sincronizar UI al cargar la vista (también al navegar de vuelta)
            Loaded += (_, _) => SyncUiFromService();

            // Desuscribir al descargar para evitar fugas de memoria
            Unloaded += (_, _) =>
            {
                // Detaching mirrors the subscription in the constructor, so the static events stop
                // reaching this instance once it leaves the visual tree.
                ChatService.MessageReceived -= OnMessageReceived;
                ChatService.StatusChanged   -= OnChatStatusChanged;
            };
        }

        // ── Sincronizar UI con el estado real de ChatService ─────────
        private void SyncUiFromService()
        {
            // Reads the connection flags from the service rather than from view state, so a view
            // that loads while the service is already connected shows that state.
            bool tw = ChatService.Instance.TwitchConnected;
            bool yt = ChatService.Instance.YouTubeConnected;
            bool fb = ChatService.Instance.FacebookConnected;

            // Only connected platforms are repainted. A disconnected platform keeps whatever the
            // markup or an earlier status event set.
            if (tw)
            {
                SetTwitchDots(true);
                BtnTwitchConnect.Content    = "Desconectar";
                // These colors match the twitch:connected case in OnChatStatusChanged, so both
                // paths paint the same state.
                BtnTwitchConnect.Background = new SolidColorBrush(Color.FromRgb(107, 36, 255));
                TxtTwitchStatus.Text        = "Conectado · #" + TxtTwitchChannel.Text.TrimStart('#');
                TxtTwitchStatus.Foreground  = new SolidColorBrush(Color.FromRgb(145, 70, 255));
            }
            if (yt)
            {
                SetYouTubeDots(true);
                BtnYouTubeConnect.Content   = "Desconectar";
                TxtYouTubeStatus.Text       = "Conectado · polling 8s";
                TxtYouTubeStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85));
            }
            if (fb)
            {
                SetFacebookDots(true);
                BtnFacebookConnect.Content   = "Desconectar";
                TxtFacebookStatus.Text       = "Conectado · polling 8s";
                TxtFacebookStatus.Foreground = new SolidColorBrush(Color.FromRgb(74, 158, 248));
            }

            // The connect panel is hidden as soon as any one platform is connected.
            bool anyConnected = tw || yt || fb;
            PanelConectar.Visibility  = anyConnected ? Visibility.Collapsed : Visibility.Visible;
            BadgeLiveChat.Visibility  = anyConnected ? Visibility.Visible   : Visibility.Collapsed;

            UpdateStats();
        }

        // ── Mensaje recibido ─────────────────────────────────────────
        private void OnMessageReceived(ChatMessage msg)
        {
            // InvokeAsync queues the work on the UI thread, so counters, collections and controls
            // are touched from one thread whatever thread raised the event. BtnSend_Click also
            // calls this handler directly.
            Dispatcher.InvokeAsync(() =>
            {
                _totalCount++;

                // Platform names are compared exactly and case-sensitively.
                if (msg.Platform == "Twitch")   _twitchCount++;
                if (msg.Platform == "YouTube")  _ytCount++;
                if (msg.Platform == "Facebook") _fbCount++;
                // HashSet.Add returns false for a known name, so each user raises the count once
                // per lifetime of the set.
                if (_seenUsers.Add(msg.User))   _uniqueUsers++;

                // Clearing forgets every name, so users seen before the clear are counted again by
                // _uniqueUsers when they next post.
                if (_seenUsers.Count  > MaxTrackedUsers) _seenUsers.Clear();
                if (_highlighted.Count > MaxTrackedUsers) _highlighted.Clear();

                // Sliding one-minute window in which entries older than 60 seconds are dropped
                // from the front. Example: with arrivals at 10:00:05 and 10:00:50, a message at
                // 10:01:10 removes the 10:00:05 entry (65 s old) and leaves a count of 2. The
                // window is pruned only here, when a message arrives.
                _msgTimes.Enqueue(DateTime.Now);
                while (_msgTimes.Count > 0 && (DateTime.Now - _msgTimes.Peek()).TotalMinutes > 1)
                    _msgTimes.Dequeue();

                // A new bubble must pass the platform filter. When the highlighted-only toggle is
                // on, its user must also be in _highlighted.
                var bubble  = BuildMessage(msg);
                bubble.Visibility = ShouldShow(msg.Platform) ? Visibility.Visible : Visibility.Collapsed;
                if (_onlyHighlighted && !_highlighted.Contains(msg.User))
                    bubble.Visibility = Visibility.Collapsed;

                // The list keeps at most 300 children, and removing index 0 drops the oldest. That
                // child may be a system notice, since AddSystemMessage appends to the same panel
                // without trimming.
                MessageList.Children.Add(bubble);
                if (MessageList.Children.Count > 300)
                    MessageList.Children.RemoveAt(0);

                ChatScroll.ScrollToEnd();
                UpdateStats();
            });
        }

        // ── Helpers ──────────────────────────────────────────────────
        private bool ShouldShow(string platform) =>
            _activePlatform == "All" || _activePlatform == platform;

        /// <summary>
        /// Copies every counter and the service's muted and banned totals into the stats labels. It
        /// runs after each message, each status change, and each mute or ban, so the labels follow
        /// the fields.
        /// </summary>
        private void UpdateStats()
        {
            TxtAllCount.Text     = _totalCount.ToString();
            TxtTwitchCount.Text  = _twitchCount.ToString();
            TxtYtCount.Text      = _ytCount.ToString();
            TxtFbCount.Text      = _fbCount.ToString();
            // The queue length equals the number of messages seen in the minute before the latest
            // arrival.
            TxtMsgPerMin.Text    = _msgTimes.Count.ToString();
            TxtUniqueUsers.Text  = _uniqueUsers.ToString();
            TxtMutedCount.Text   = ChatService.Instance.MutedCount.ToString();
            TxtBannedCount.Text  = ChatService.Instance.BannedCount.ToString();

            // Each flag becomes 0 or 1 to count connected platforms. The header gets plural
            // endings when the count is not 1; for example, 2 gives "N mensajes · 2 plataformas
            // activas".
            int connectedCount = (ChatService.Instance.TwitchConnected ? 1 : 0)
                               + (ChatService.Instance.YouTubeConnected  ? 1 : 0)
                               + (ChatService.Instance.FacebookConnected ? 1 : 0);
            TxtChatHeader.Text = connectedCount > 0
                ? $"{_totalCount} mensajes · {connectedCount} plataforma{(connectedCount == 1 ? "" : "s")} activa{(connectedCount == 1 ? "" : "s")}"
                : "Sin plataformas conectadas";
            // Keeps the live badge in step with the service, as SyncUiFromService does on load.
            BadgeLiveChat.Visibility = connectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Status strings follow a platform:state pattern. Panel visibility is decided from the
        /// service flags, not from the string, before the specific case is painted.
        /// </summary>
        private void OnChatStatusChanged(string status)
        {
            Dispatcher.InvokeAsync(() =>
            {
                bool anyConnected = ChatService.Instance.TwitchConnected
                                 || ChatService.Instance.YouTubeConnected
                                 || ChatService.Instance.FacebookConnected;
                PanelConectar.Visibility = anyConnected ? Visibility.Collapsed : Visibility.Visible;

                // Twitch and YouTube use switch labels, while Facebook and the YouTube error
                // prefix are matched in the default branch. Any other string only refreshes the
                // panel and the stats.
                switch (status)
                {
                    case "twitch:connected":
                        BtnTwitchConnect.Content    = "Desconectar";
                        BtnTwitchConnect.Background = new SolidColorBrush(Color.FromRgb(107, 36, 255));
                        SetTwitchDots(true);
                        TxtTwitchStatus.Text        = "Conectado · #" + TxtTwitchChannel.Text.TrimStart('#');
                        TxtTwitchStatus.Foreground  = new SolidColorBrush(Color.FromRgb(145, 70, 255));
                        AddSystemMessage("Twitch", "Conectado al chat. Recibiendo mensajes en tiempo real...");
                        break;

                    case "twitch:disconnected":
                        BtnTwitchConnect.Content    = "▶ Conectar";
                        BtnTwitchConnect.Background = new SolidColorBrush(Color.FromRgb(145, 70, 255));
                        SetTwitchDots(false);
                        TxtTwitchStatus.Text        = "Desconectado";
                        TxtTwitchStatus.Foreground  = new SolidColorBrush(Color.FromArgb(80, 80, 80, 128));
                        AddSystemMessage("Sistema", "Twitch desconectado.");
                        break;

                    case "youtube:connected":
                        BtnYouTubeConnect.Content   = "Desconectar";
                        SetYouTubeDots(true);
                        TxtYouTubeStatus.Text       = "Conectado · polling 8s";
                        TxtYouTubeStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85));
                        AddSystemMessage("YouTube", "Conectado al chat. Actualizando cada 8 segundos...");
                        break;

                    case "youtube:disconnected":
                        BtnYouTubeConnect.Content   = "▶ Conectar";
                        SetYouTubeDots(false);
                        TxtYouTubeStatus.Text       = "Desconectado";
                        TxtYouTubeStatus.Foreground = new SolidColorBrush(Color.FromArgb(80, 80, 48, 48));
                        AddSystemMessage("Sistema", "YouTube desconectado.");
                        break;

                    default:
                        // The text after the prefix is cut out with a range and used as the error
                        // message. Example: "youtube:error:abc" yields "abc", which goes into the
                        // feed and into a warning dialog.
                        if (status.StartsWith("youtube:error:"))
                        {
                            var errMsg = status["youtube:error:".Length..];
                            BtnYouTubeConnect.Content   = "Conectar";
                            SetYouTubeDots(false);
                            TxtYouTubeStatus.Text       = "Error";
                            TxtYouTubeStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                            AddSystemMessage("YouTube ✗", errMsg);
                            MessageBox.Show(
                                $"YouTube Chat — error:\n\n{errMsg}",
                                "YouTube Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (status == "facebook:connected")
                        {
                            BtnFacebookConnect.Content    = "Desconectar";
                            SetFacebookDots(true);
                            TxtFacebookStatus.Text        = "Conectado · polling 8s";
                            TxtFacebookStatus.Foreground  = new SolidColorBrush(Color.FromRgb(74, 158, 248));
                            AddSystemMessage("Facebook", "Conectado al video en vivo. Actualizando cada 8 segundos...");
                        }
                        else if (status == "facebook:disconnected")
                        {
                            BtnFacebookConnect.Content    = "▶ Conectar";
                            SetFacebookDots(false);
                            TxtFacebookStatus.Text        = "Desconectado";
                            TxtFacebookStatus.Foreground  = new SolidColorBrush(Color.FromArgb(80, 48, 64, 96));
                            AddSystemMessage("Sistema", "Facebook desconectado.");
                        }
                        break;
                }
                UpdateStats();
            });
        }

        /// <summary>
        /// Repaints the Twitch chip and status dot, using brighter translucent fills when connected
        /// and dark muted fills when not. SetYouTubeDots and SetFacebookDots follow the same
        /// pattern for their own controls.
        /// </summary>
        private void SetTwitchDots(bool connected)
        {
            if (connected)
            {
                // Background and border share one RGB with different alpha, so the chip fill is
                // fainter than its outline.
                DotTwitch.Background      = new SolidColorBrush(Color.FromArgb(22, 145, 70, 255));
                DotTwitch.BorderBrush     = new SolidColorBrush(Color.FromArgb(70, 145, 70, 255));
                DotTwitchDot.Fill         = new SolidColorBrush(Color.FromRgb(145, 70, 255));
                DotTwitchLabel.Foreground = new SolidColorBrush(Color.FromRgb(155, 111, 255));
                StatusDotTwitch.Fill      = new SolidColorBrush(Color.FromRgb(145, 70, 255));
            }
            else
            {
                DotTwitch.Background      = new SolidColorBrush(Color.FromRgb(13, 8, 32));
                DotTwitch.BorderBrush     = new SolidColorBrush(Color.FromRgb(26, 16, 64));
                DotTwitchDot.Fill         = new SolidColorBrush(Color.FromRgb(46, 46, 80));
                DotTwitchLabel.Foreground = new SolidColorBrush(Color.FromRgb(64, 64, 112));
                StatusDotTwitch.Fill      = new SolidColorBrush(Color.FromRgb(46, 46, 80));
            }
        }

        private void SetYouTubeDots(bool connected)
        {
            if (connected)
            {
                DotYouTube.Background      = new SolidColorBrush(Color.FromArgb(22, 255, 34, 34));
                DotYouTube.BorderBrush     = new SolidColorBrush(Color.FromArgb(70, 255, 34, 34));
                DotYouTubeDot.Fill         = new SolidColorBrush(Color.FromRgb(255, 34, 34));
                DotYouTubeLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 102));
                StatusDotYouTube.Fill      = new SolidColorBrush(Color.FromRgb(255, 34, 34));
            }
            else
            {
                DotYouTube.Background      = new SolidColorBrush(Color.FromRgb(13, 8, 8));
                DotYouTube.BorderBrush     = new SolidColorBrush(Color.FromRgb(26, 8, 8));
                DotYouTubeDot.Fill         = new SolidColorBrush(Color.FromRgb(48, 40, 32));
                DotYouTubeLabel.Foreground = new SolidColorBrush(Color.FromRgb(80, 48, 48));
                StatusDotYouTube.Fill      = new SolidColorBrush(Color.FromRgb(48, 32, 32));
            }
        }

        private void SetFacebookDots(bool connected)
        {
            if (connected)
            {
                DotFacebook.Background      = new SolidColorBrush(Color.FromArgb(22, 24, 119, 242));
                DotFacebook.BorderBrush     = new SolidColorBrush(Color.FromArgb(70, 24, 119, 242));
                DotFacebookDot.Fill         = new SolidColorBrush(Color.FromRgb(24, 119, 242));
                DotFacebookLabel.Foreground = new SolidColorBrush(Color.FromRgb(90, 174, 252));
                StatusDotFacebook.Fill      = new SolidColorBrush(Color.FromRgb(24, 119, 242));
            }
            else
            {
                DotFacebook.Background      = new SolidColorBrush(Color.FromRgb(8, 9, 26));
                DotFacebook.BorderBrush     = new SolidColorBrush(Color.FromRgb(16, 24, 44));
                DotFacebookDot.Fill         = new SolidColorBrush(Color.FromRgb(34, 35, 56));
                DotFacebookLabel.Foreground = new SolidColorBrush(Color.FromRgb(48, 56, 88));
                StatusDotFacebook.Fill      = new SolidColorBrush(Color.FromRgb(32, 32, 56));
            }
        }

        /// <summary>
        /// Appends an italic notice that has no ChatUserTag. Both filter loops skip it, so it
        /// always stays visible, and it leaves the counters untouched.
        /// </summary>
        private void AddSystemMessage(string source, string text)
        {
            var bubble = new Border
            {
                Margin       = new Thickness(0, 0, 0, 5),
                Padding      = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(7),
                Background   = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255))
            };
            // The notice reads "[source] text", for example "[Sistema] Twitch desconectado.".
            bubble.Child = new TextBlock
            {
                Text       = $"[{source}] {text}",
                Foreground = new SolidColorBrush(Color.FromArgb(140, 180, 180, 210)),
                FontSize   = 11,
                FontStyle  = FontStyles.Italic
            };
            MessageList.Children.Add(bubble);
            ChatScroll.ScrollToEnd();
        }

        private void PlatformTab_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag supplies the filter value, and a missing Tag falls back to
            // "All".
            if (sender is not Button btn) return;
            _activePlatform = btn.Tag?.ToString() ?? "All";
            // Visibility here comes from the platform filter alone. The highlighted-only toggle is
            // applied again only when TogDestacados_Changed runs.
            foreach (Border bubble in MessageList.Children.OfType<Border>())
                if (bubble.Tag is ChatUserTag tag)
                    bubble.Visibility = ShouldShow(tag.Platform) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the connect panel by hand. Status events and SyncUiFromService can override it
        /// afterward.
        /// </summary>
        private void BtnConectarChat_Click(object sender, RoutedEventArgs e) =>
            PanelConectar.Visibility = PanelConectar.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;

        // ── Twitch ───────────────────────────────────────────────────
        private async void BtnTwitchConnect_Click(object sender, RoutedEventArgs e)
        {
            // The same button disconnects when the service reports Twitch connected.
            if (ChatService.Instance.TwitchConnected)
            {
                await ChatService.Instance.DisconnectTwitchAsync();
                return;
            }
            var channel = TxtTwitchChannel.Text.Trim();
            if (string.IsNullOrEmpty(channel))
            {
                MessageBox.Show("Escribe el nombre del canal Twitch primero.", "Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The channel is saved before connecting, so it is kept even if the connection fails.
            var s = AppSettingsService.Instance.Current;
            s.TwitchChannel = channel;
            AppSettingsService.Instance.Save(s);

            // Disabling the button blocks a second click while the connect call is awaited. The
            // finally block only re-enables it; its text is replaced by OnChatStatusChanged when
            // the service reports a status.
            BtnTwitchConnect.Content   = "Conectando...";
            BtnTwitchConnect.IsEnabled = false;
            try
            {
                await ChatService.Instance.ConnectTwitchAsync(channel);
            }
            catch (Exception ex)
            {
                // Exceptions from ConnectTwitchAsync are shown in a dialog instead of leaving the
                // async void handler.
                MessageBox.Show($"No se pudo conectar a Twitch:\n{ex.Message}", "Chat", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnTwitchConnect.IsEnabled = true;
            }
        }

        // ── YouTube ──────────────────────────────────────────────────
        private async void BtnYouTubeConnect_Click(object sender, RoutedEventArgs e)
        {
            // Disconnecting YouTube is a synchronous call, unlike Twitch.
            if (ChatService.Instance.YouTubeConnected)
            {
                ChatService.Instance.DisconnectYouTube();
                return;
            }
            var apiKey  = TxtYtApiKey.Text.Trim();
            var chatId  = TxtYtChatId.Text.Trim();
            // Both fields are required. The second holds a video URL or ID and is passed as the
            // first argument of ConnectYouTubeFromVideoAsync.
            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(chatId))
            {
                MessageBox.Show(
                    "Completa ambos campos:\n\n" +
                    "• API Key de YouTube Data v3\n  (console.cloud.google.com → APIs → Credenciales)\n\n" +
                    "• URL o ID del video en vivo\n  (copia la URL de YouTube mientras transmites)",
                    "YouTube Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The key and the video value are written to settings before connecting, as with the
            // Twitch channel.
            var s = AppSettingsService.Instance.Current;
            s.YouTubeApiKey     = apiKey;
            s.YouTubeLiveChatId = chatId;
            AppSettingsService.Instance.Save(s);

            // Failures reported through the status event as youtube:error: reset the dots and show
            // a dialog in OnChatStatusChanged.
            BtnYouTubeConnect.Content   = "Buscando chat...";
            BtnYouTubeConnect.IsEnabled = false;
            try
            {
                await ChatService.Instance.ConnectYouTubeFromVideoAsync(chatId, apiKey);
            }
            finally
            {
                BtnYouTubeConnect.IsEnabled = true;
            }
        }

        // ── Facebook ─────────────────────────────────────────────────
        private void BtnFacebookConnect_Click(object sender, RoutedEventArgs e)
        {
            if (ChatService.Instance.FacebookConnected)
            {
                ChatService.Instance.DisconnectFacebook();
                return;
            }
            // The video id and token are read only from the inputs. They are neither prefilled nor
            // written to settings.
            var videoId = TxtFbVideoId.Text.Trim();
            var token   = TxtFbToken.Text.Trim();
            if (string.IsNullOrEmpty(videoId) || string.IsNullOrEmpty(token))
            {
                MessageBox.Show(
                    "Completa ambos campos:\n• ID del video en vivo de Facebook\n• Access Token (Graph API Explorer)",
                    "Facebook Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // ConnectFacebook runs synchronously on the UI thread, so the button is disabled and
            // re-enabled within one call. The status event sets its final text.
            BtnFacebookConnect.Content   = "Conectando...";
            BtnFacebookConnect.IsEnabled = false;
            try
            {
                ChatService.Instance.ConnectFacebook(videoId, token);
            }
            finally
            {
                BtnFacebookConnect.IsEnabled = true;
            }
        }

        private void TxtMessage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends the typed text by reusing the send button's handler.
            if (e.Key == System.Windows.Input.Key.Enter)
                BtnSend_Click(sender, new RoutedEventArgs());
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            var text = TxtMessage.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // The local message goes through OnMessageReceived, so it is counted, filtered and
            // trimmed like any incoming message, and its user name enters _seenUsers.
            OnMessageReceived(new ChatMessage("StreamBoss", "Yo", text, "#7C3AED", "SB", DateTime.Now));
            TxtMessage.Text = "";
        }

        // ── Hover + Visual selection ──────────────────────────────────
        private Border BuildMessage(ChatMessage msg)
        {
            // An empty color falls back to the default hex. A non-empty string must be in a format
            // ColorConverter accepts, or the conversion fails before any bubble is built.
            var color  = (Color)ColorConverter.ConvertFromString(
                         string.IsNullOrEmpty(msg.Color) ? "#7C3AED" : msg.Color);

            // Three fills share the message color with rising alpha (15, 28, 50), so hover is
            // stronger than the resting state and selection stronger still.
            var normalBg = new SolidColorBrush(Color.FromArgb(15, color.R, color.G, color.B));
            var hoverBg  = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B));
            var selectBg = new SolidColorBrush(Color.FromArgb(50, color.R, color.G, color.B));

            // ── Contenedor externo con hover y selección ──────────
            var outer = new Border
            {
                Margin       = new Thickness(0, 0, 0, 5),
                CornerRadius = new CornerRadius(10),
                Tag          = new ChatUserTag(msg.Platform, msg.User),
                Cursor       = System.Windows.Input.Cursors.Hand,
                Background   = normalBg,
                BorderThickness = new Thickness(1),
                BorderBrush  = new SolidColorBrush(Color.FromArgb(18, color.R, color.G, color.B)),
                ClipToBounds = true
            };

            // Hover changes skip the selected bubble, so its selection fill is not overwritten on
            // enter or leave.
            outer.MouseEnter += (_, _) =>
            {
                if (_lastClicked != outer)
                    outer.Background = hoverBg;
            };
            outer.MouseLeave += (_, _) =>
            {
                if (_lastClicked != outer)
                    outer.Background = normalBg;
            };
            // Restores the previously selected bubble to its own resting brush, then records this
            // bubble and its brush for the next click.
            outer.MouseLeftButtonDown += (_, _) =>
            {
                _selectedUser = msg.User;
                TxtSelectedUser.Text = $"{msg.User} ({msg.Platform})";
                if (_lastClicked != null && _lastClickedNormal != null)
                    _lastClicked.Background = _lastClickedNormal;
                outer.Background = selectBg;
                _lastClicked = outer;
                _lastClickedNormal = normalBg;
            };

            // ── Layout: barra de color izq + avatar + contenido ───
            var outerGrid = new Grid { ClipToBounds = true };
            // A fixed 3-pixel accent column, with a star column taking the rest of the width.
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Barra de color izquierda
            var accentBar = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, color.R, color.G, color.B)),
            };
            Grid.SetColumn(accentBar, 0);
            outerGrid.Children.Add(accentBar);

            // Contenido interior con columna avatar
            var innerGrid = new Grid { Margin = new Thickness(12, 8, 10, 8) };
            // A 28-pixel column holds the 26-pixel avatar. A corner radius of half its size makes
            // the avatar round.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(innerGrid, 1);

            // Avatar
            var avatar = new Border
            {
                Width = 26, Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(color),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0)
            };
            // The avatar shows msg.Icon in white on the message color.
            avatar.Child = new TextBlock
            {
                Text = msg.Icon,
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(avatar, 0);
            innerGrid.Children.Add(avatar);

            // Contenido
            var contentStack = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(contentStack, 1);

            // Header row with user name, platform badge and time, laid out left to right.
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
            header.Children.Add(new TextBlock
            {
                Text = msg.User, FontWeight = FontWeights.SemiBold, FontSize = 12,
                Foreground = new SolidColorBrush(color), Margin = new Thickness(0, 0, 6, 0)
            });

            // Badge de plataforma en el nombre
            var platformBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 1, 4, 1),
                Background = new SolidColorBrush(Color.FromArgb(35, color.R, color.G, color.B)),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            platformBadge.Child = new TextBlock
            {
                Text = msg.Platform, FontSize = 9, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(200, color.R, color.G, color.B))
            };
            header.Children.Add(platformBadge);

            // Uses the message's own timestamp in 24-hour HH:mm, not the time it arrived in the
            // view.
            header.Children.Add(new TextBlock
            {
                Text = msg.Time.ToString("HH:mm"), FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(100, 150, 150, 180)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            contentStack.Children.Add(header);

            // The message text wraps inside the star column.
            contentStack.Children.Add(new TextBlock
            {
                Text = msg.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(210, 210, 235))
            });

            innerGrid.Children.Add(contentStack);
            outerGrid.Children.Add(innerGrid);

            outer.Child = outerGrid;
            return outer;
        }

        // ── Acciones de moderación ───────────────────────────────────
        private void BtnFijar_Click(object sender, RoutedEventArgs e)
        {
            // Only posts a notice naming the selected user, and keeps the selection.
            if (string.IsNullOrEmpty(_selectedUser))
            { MessageBox.Show("Haz clic en un mensaje primero.", "Moderación"); return; }
            AddSystemMessage("Sistema", $"Mensaje de {_selectedUser} fijado.");
        }

        private void BtnDestacar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedUser))
            { MessageBox.Show("Haz clic en un mensaje primero.", "Moderación"); return; }
            // Adds the user to _highlighted but does not refresh bubbles already listed. The
            // highlighted-only filter reaches new messages, and existing ones when the toggle
            // changes.
            _highlighted.Add(_selectedUser);
            AddSystemMessage("Sistema", $"{_selectedUser} marcado como destacado.");
        }

        private void BtnMute_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedUser))
            { MessageBox.Show("Haz clic en un mensaje primero.", "Moderación"); return; }
            // Clears the selected name after muting, so a further moderation action needs a new
            // click on a bubble.
            ChatService.Instance.MuteUser(_selectedUser);
            AddSystemMessage("Sistema", $"{_selectedUser} silenciado.");
            TxtSelectedUser.Text = "— ninguno —";
            _selectedUser = "";
            UpdateStats();
        }

        private void BtnBan_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedUser))
            { MessageBox.Show("Haz clic en un mensaje primero.", "Moderación"); return; }
            // Banning needs Yes in the confirmation dialog. Any other answer leaves everything
            // unchanged.
            if (MessageBox.Show($"¿Banear a {_selectedUser}?", "Moderación", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ChatService.Instance.BanUser(_selectedUser);
            AddSystemMessage("Sistema", $"{_selectedUser} baneado.");
            TxtSelectedUser.Text = "— ninguno —";
            _selectedUser = "";
            UpdateStats();
        }

        // ── Toggles del footer ───────────────────────────────────────
        private void TogDestacados_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only true turns the filter on and the indeterminate
            // state counts as off.
            _onlyHighlighted = TogDestacados.IsChecked == true;
            foreach (Border bubble in MessageList.Children.OfType<Border>())
            {
                // Untagged system notices are skipped. Tagged bubbles are checked against the
                // platform filter first, then against highlight membership, which the set compares
                // case-insensitively.
                if (bubble.Tag is not ChatUserTag tag) continue;
                if (!ShouldShow(tag.Platform))
                    bubble.Visibility = Visibility.Collapsed;
                else if (_onlyHighlighted)
                    bubble.Visibility = _highlighted.Contains(tag.User)
                        ? Visibility.Visible : Visibility.Collapsed;
                else
                    bubble.Visibility = Visibility.Visible;
            }
        }
    }
}
