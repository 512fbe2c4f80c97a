/*
 * Code-behind for a panel of six streaming-destination cards, each with a stream key, an RTMP URL
 * and a toggle button, plus one button that starts or stops them together. Keys and URLs are read
 * from and written back to the shared AppSettingsService settings. Starts and stops go through
 * RtmpStreamService using short platform keys such as "yt". Status, stats and settings events are
 * moved onto the dispatcher and mostly end in RefreshAllCards. A shared busy-key set keeps clicks
 * from overlapping calls for one platform, and a one-second timer shows elapsed live time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using StreamBoss.Services;

namespace StreamBoss.Views.SocialMedia;

public partial class SocialMediaView : UserControl
{
	/// <summary>
	/// Ticks once a second to redraw the elapsed live time; it runs only while at least one
	/// platform is streaming.
	/// </summary>
	private readonly DispatcherTimer _liveTimer = new DispatcherTimer
	{
		Interval = TimeSpan.FromSeconds(1.0)
	};

	/// <summary>
	/// DateTime.MinValue means no platform is live. Any other value is the moment the first
	/// platform of the current session went live, and the clock counts from it.
	/// </summary>
	private DateTime _firstConnectAt = DateTime.MinValue;

	/// <summary>
	/// Set while this view writes settings, so the SettingsSaved handler does not reload the fields
	/// from the values this view just wrote.
	/// </summary>
	private bool _savingLocally;

	/// <summary>
	/// Platform keys with a start or stop in progress. Matching ignores case, and a key is added
	/// before the call and removed after it.
	/// </summary>
	private readonly HashSet<string> _busyKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	public SocialMediaView()
	{
		InitializeComponent();
		AppState.StatsRefreshed += OnStatsRefreshed;
		AppSettingsService.SettingsSaved += OnSettingsSaved;
		RtmpStreamService.PlatformStatusChanged += OnRtmpStatusChanged;
		_liveTimer.Tick += delegate
		{
			UpdateLiveTimer();
		};
		// Fields are filled before the first refresh because the multistream button label uses
		// CountConfiguredPlatforms, which reads these controls.
		LoadKeysFromSettings();
		RefreshAllCards();
		// If streams are already running when the view is built, the clock starts from now, not
		// from when those streams began.
		if (RtmpStreamService.Instance.ActiveCount > 0)
		{
			_firstConnectAt = DateTime.Now;
			_liveTimer.Start();
		}
		base.Loaded += delegate
		{
			RefreshAllCards();
		};
		// The handlers are on static events, so they are removed here; otherwise the events would
		// keep this unloaded view alive and keep calling into it.
		base.Unloaded += delegate
		{
			AppState.StatsRefreshed -= OnStatsRefreshed;
			AppSettingsService.SettingsSaved -= OnSettingsSaved;
			RtmpStreamService.PlatformStatusChanged -= OnRtmpStatusChanged;
			_liveTimer.Stop();
		};
	}

	private void OnSettingsSaved()
	{
		if (!_savingLocally)
		{
			// Queued on the dispatcher because the handler writes to controls. Saves made by this
			// view are skipped through _savingLocally.
			base.Dispatcher.InvokeAsync(LoadKeysFromSettings);
		}
	}

	private void LoadKeysFromSettings()
	{
		StreamBoss.Models.AppSettings current = AppSettingsService.Instance.Current;
		PwdFb.Password = current.FacebookStreamKey;
		// A blank saved URL falls back to a built-in default for Facebook, YouTube and Twitch.
		// TikTok, Instagram and custom have no default and stay blank.
		TxtFbUrl.Text = (string.IsNullOrWhiteSpace(current.FacebookRtmpUrl) ? "rtmps://live-api-s.facebook.com:443/rtmp" : current.FacebookRtmpUrl);
		PwdYt.Password = current.YouTubeStreamKey;
		TxtYtUrl.Text = (string.IsNullOrWhiteSpace(current.YouTubeRtmpUrl) ? "rtmp://a.rtmp.youtube.com/live2" : current.YouTubeRtmpUrl);
		PwdTwitch.Password = current.TwitchStreamKey;
		TxtTwitchUrl.Text = (string.IsNullOrWhiteSpace(current.TwitchRtmpUrl) ? "rtmp://live.twitch.tv/app" : current.TwitchRtmpUrl);
		PwdTiktok.Password = current.TikTokStreamKey;
		TxtTiktokUrl.Text = current.TikTokRtmpUrl;
		PwdInstagram.Password = current.InstagramStreamKey;
		TxtInstagramUrl.Text = current.InstagramRtmpUrl;
		TxtCustomName.Text = current.CustomRtmpName;
		TxtCustomUrl.Text = current.CustomRtmpUrl;
		PwdCustom.Password = current.CustomRtmpKey;
	}

	private void SaveKeysToSettings()
	{
		// The flag is cleared in finally, so a throwing Save cannot leave later SettingsSaved
		// events ignored for good.
		_savingLocally = true;
		try
		{
			StreamBoss.Models.AppSettings current = AppSettingsService.Instance.Current;
			current.FacebookStreamKey = PwdFb.Password;
			// URLs and the custom name are trimmed before saving, but stream keys are stored
			// exactly as typed.
			current.FacebookRtmpUrl = TxtFbUrl.Text.Trim();
			current.YouTubeStreamKey = PwdYt.Password;
			current.YouTubeRtmpUrl = TxtYtUrl.Text.Trim();
			current.TwitchStreamKey = PwdTwitch.Password;
			current.TwitchRtmpUrl = TxtTwitchUrl.Text.Trim();
			current.TikTokStreamKey = PwdTiktok.Password;
			current.TikTokRtmpUrl = TxtTiktokUrl.Text.Trim();
			current.InstagramStreamKey = PwdInstagram.Password;
			current.InstagramRtmpUrl = TxtInstagramUrl.Text.Trim();
			current.CustomRtmpName = TxtCustomName.Text.Trim();
			current.CustomRtmpUrl = TxtCustomUrl.Text.Trim();
			current.CustomRtmpKey = PwdCustom.Password;
			AppSettingsService.Instance.Save(current);
		}
		finally
		{
			_savingLocally = false;
		}
	}

	private void OnStatsRefreshed()
	{
		base.Dispatcher.InvokeAsync(delegate
		{
			// Shows a dash when the listener count is zero or less. Otherwise it uses N0 grouping,
			// for example 12345 becomes "12,345" under an en-US culture.
			TxtTotalViewers.Text = ((AppState.Listeners > 0) ? AppState.Listeners.ToString("N0") : "—");
		});
	}

	private void UpdateLiveTimer()
	{
		// Does nothing while no session is running, so the last text stays on screen.
		if (!(_firstConnectAt == DateTime.MinValue))
		{
			TimeSpan timeSpan = DateTime.Now - _firstConnectAt;
			// Hours appear only after the first hour. For example, 1 h 5 m 3 s shows "1:05:03" and
			// 4 m 9 s shows "04:09".
			TxtTiempoLive.Text = ((timeSpan.TotalHours >= 1.0) ? $"{(int)timeSpan.TotalHours}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}" : $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}");
		}
	}

	private void OnRtmpStatusChanged(string platform, bool isLive)
	{
		base.Dispatcher.InvokeAsync(delegate
		{
			RefreshAllCards();
			if (RtmpStreamService.Instance.ActiveCount > 0)
			{
				// Only the first platform of a session sets the start time. Platforms that join
				// later do not reset the clock.
				if (_firstConnectAt == DateTime.MinValue)
				{
					_firstConnectAt = DateTime.Now;
					_liveTimer.Start();
				}
			}
			else
			{
				// When the last platform stops, the session ends, so the next connection starts
				// the clock from zero.
				_firstConnectAt = DateTime.MinValue;
				_liveTimer.Stop();
				TxtTiempoLive.Text = "00:00:00";
			}
		});
	}

	private void RefreshAllCards()
	{
		SetCard("fb", DotFb, TxtFbStatus, BtnFbToggle);
		SetCard("yt", DotYt, TxtYtStatus, BtnYtToggle);
		SetCard("twitch", DotTwitch, TxtTwitchStatus, BtnTwitchToggle);
		SetCard("tiktok", DotTiktok, TxtTiktokStatus, BtnTiktokToggle);
		SetCard("instagram", DotInstagram, TxtInstagramStatus, BtnInstagramToggle);
		SetCard("custom", DotCustom, TxtCustomStatus, BtnCustomToggle);
		int activeCount = RtmpStreamService.Instance.ActiveCount;
		// The divisor 6 matches the six cards set above.
		TxtPlataformasConectadas.Text = $"{activeCount} / 6";
		// Builds the Spanish plural: 1 gives "1 plataforma activa" and 2 gives "2 plataformas
		// activas".
		TxtPlataformasActivas.Text = $"{activeCount} plataforma{((activeCount == 1) ? "" : "s")} activa{((activeCount == 1) ? "" : "s")}";
		// Assumes about 2 Mbps per active platform, so 3 active platforms show "~6 Mbps".
		TxtBitrateTotal.Text = ((activeCount > 0) ? $"~{activeCount * 2} Mbps" : "— Mbps");
		RefreshMultistreamButton();
	}

	private void RefreshMultistreamButton()
	{
		int activeCount = RtmpStreamService.Instance.ActiveCount;
		int configured = CountConfiguredPlatforms();
		// With 0 active the label offers to start. With 2 configured and 2 active it offers to
		// stop all. With 1 of 3 active it offers to connect the rest. The same test chooses the
		// branch in BtnMultistreamTodos_Click.
		BtnMultistreamTodos.Content = ((activeCount == 0) ? "▶ Multistream" : ((configured > 0 && activeCount >= configured) ? "⏹ Detener todo" : "▶ Conectar el resto"));
		BtnMultistreamTodos.IsEnabled = true;
	}

	/// <summary>
	/// Counts platforms that can start from what is typed now, not from saved settings. TikTok and
	/// custom need only a URL. For example, YouTube with key and URL plus TikTok with only a URL
	/// gives 2.
	/// </summary>
	private int CountConfiguredPlatforms()
	{
		int count = 0;
		if (!string.IsNullOrWhiteSpace(PwdYt.Password) && !string.IsNullOrWhiteSpace(TxtYtUrl.Text.Trim()))
		{
			count++;
		}
		if (!string.IsNullOrWhiteSpace(PwdTwitch.Password) && !string.IsNullOrWhiteSpace(TxtTwitchUrl.Text.Trim()))
		{
			count++;
		}
		if (!string.IsNullOrWhiteSpace(PwdFb.Password) && !string.IsNullOrWhiteSpace(TxtFbUrl.Text.Trim()))
		{
			count++;
		}
		if (!string.IsNullOrWhiteSpace(PwdInstagram.Password) && !string.IsNullOrWhiteSpace(TxtInstagramUrl.Text.Trim()))
		{
			count++;
		}
		if (!string.IsNullOrWhiteSpace(TxtTiktokUrl.Text.Trim()))
		{
			count++;
		}
		if (!string.IsNullOrWhiteSpace(TxtCustomUrl.Text.Trim()))
		{
			count++;
		}
		return count;
	}

	private void SetCard(string key, Ellipse dot, TextBlock statusTb, Button btn)
	{
		// Live state comes only from the service, so each card shows the service state, whatever
		// button text was set during a click.
		bool live = RtmpStreamService.Instance.IsStreaming(key);
		SolidColorBrush fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
		SolidColorBrush foreground = new SolidColorBrush(Color.FromRgb(85, 85, 112));
		dot.Fill = (live ? fill : foreground);
		statusTb.Text = (live ? "EN VIVO" : "No conectado");
		statusTb.Foreground = (live ? fill : foreground);
		btn.Content = (live ? "⏹ Detener" : "▶ Conectar");
		// Sets the style through a resource reference to the named style, so the button follows
		// the resource if it is replaced.
		btn.SetResourceReference(FrameworkElement.StyleProperty, live ? "BtnDanger" : "BtnSuccess");
		// Re-enables the button that StartPlatform or StopPlatform disabled while their call was
		// running.
		btn.IsEnabled = true;
	}

	private async Task StartPlatform(string key, string rtmpBase, string streamKey)
	{
		// Saves first, so the key and URL used for this attempt are stored even if the connection
		// fails.
		SaveKeysToSettings();
		Button button = GetButton(key);
		if (button != null)
		{
			button.Content = "Conectando...";
			button.IsEnabled = false;
		}
		var (ok, error) = await RtmpStreamService.Instance.StartAsync(key, rtmpBase, streamKey);
		if (!ok)
		{
			// A null error from the service is shown as a generic message.
			MessageBox.Show(error ?? "Error desconocido.", "Error RTMP", MessageBoxButton.OK, MessageBoxImage.Hand);
			if (button != null)
			{
				button.IsEnabled = true;
			}
		}
		// Runs on both success and failure and replaces the "Conectando..." label with the state
		// the service reports.
		RefreshAllCards();
	}

	private async Task StopPlatform(string key)
	{
		Button button = GetButton(key);
		if (button != null)
		{
			button.Content = "Deteniendo...";
			button.IsEnabled = false;
		}
		await RtmpStreamService.Instance.StopAsync(key);
		RefreshAllCards();
	}

	/// <summary>
	/// Returns null for an unknown key, and both callers check for it.
	/// </summary>
	private Button? GetButton(string key)
	{
		return key switch
		{
			"fb" => BtnFbToggle, 
			"yt" => BtnYtToggle, 
			"twitch" => BtnTwitchToggle, 
			"tiktok" => BtnTiktokToggle, 
			"instagram" => BtnInstagramToggle, 
			"custom" => BtnCustomToggle, 
			_ => null, 
		};
	}

	/// <summary>
	/// Corre una acción por plataforma con un guard contra reentradas: si el button ya
	/// tiene un toggle en curso (StartAsync/StopAsync puede tardar segundos en FFmpeg),
	/// un segundo click sobre el botón es ignorado en vez de disparar StartAsync duplicado
	/// (doble proceso FFmpeg por la misma key) o un StopAsync concurrente con su
	/// continuación.
	/// </summary>
	private async Task RunPlatformAction(string key, Func<Task> action)
	{
		if (!_busyKeys.Add(key))
		{
			return;
		}
		try
		{
			await action();
		}
		finally
		{
			// Runs even if the action throws, so an exception does not leave the platform's button
			// ignoring clicks.
			_busyKeys.Remove(key);
		}
	}

	private async void BtnFbToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("fb", async delegate
		{
			// The service state decides whether the click stops or starts, not the button label.
			if (RtmpStreamService.Instance.IsStreaming("fb"))
			{
				await StopPlatform("fb");
			}
			else
			{
				string url = TxtFbUrl.Text.Trim();
				if (string.IsNullOrWhiteSpace(PwdFb.Password))
				{
					MessageBox.Show("Ingresa el Stream Key de Facebook primero.", "Sin Key");
				}
				else if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP de Facebook.", "Sin URL");
				}
				else
				{
					await StartPlatform("fb", url, PwdFb.Password);
				}
			}
		});
	}

	private async void BtnYtToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("yt", async delegate
		{
			if (RtmpStreamService.Instance.IsStreaming("yt"))
			{
				await StopPlatform("yt");
			}
			else
			{
				string url = TxtYtUrl.Text.Trim();
				if (string.IsNullOrWhiteSpace(PwdYt.Password))
				{
					MessageBox.Show("Ingresa el Stream Key de YouTube primero.", "Sin Key");
				}
				else if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP de YouTube.", "Sin URL");
				}
				else
				{
					await StartPlatform("yt", url, PwdYt.Password);
				}
			}
		});
	}

	private async void BtnTwitchToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("twitch", async delegate
		{
			if (RtmpStreamService.Instance.IsStreaming("twitch"))
			{
				await StopPlatform("twitch");
			}
			else
			{
				string url = TxtTwitchUrl.Text.Trim();
				if (string.IsNullOrWhiteSpace(PwdTwitch.Password))
				{
					MessageBox.Show("Ingresa el Stream Key de Twitch primero.", "Sin Key");
				}
				else if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP de Twitch.", "Sin URL");
				}
				else
				{
					await StartPlatform("twitch", url, PwdTwitch.Password);
				}
			}
		});
	}

	private async void BtnTiktokToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("tiktok", async delegate
		{
			if (RtmpStreamService.Instance.IsStreaming("tiktok"))
			{
				await StopPlatform("tiktok");
			}
			else
			{
				string url = TxtTiktokUrl.Text.Trim();
				// Unlike the other platforms, TikTok starts with only a URL, and an empty key is
				// passed through as it is.
				if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP de TikTok.", "Sin URL");
				}
				else
				{
					await StartPlatform("tiktok", url, PwdTiktok.Password);
				}
			}
		});
	}

	private async void BtnInstagramToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("instagram", async delegate
		{
			if (RtmpStreamService.Instance.IsStreaming("instagram"))
			{
				await StopPlatform("instagram");
			}
			else
			{
				string url = TxtInstagramUrl.Text.Trim();
				if (string.IsNullOrWhiteSpace(PwdInstagram.Password))
				{
					MessageBox.Show("Ingresa el Stream Key de Instagram primero.", "Sin Key");
				}
				else if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP de Instagram.", "Sin URL");
				}
				else
				{
					await StartPlatform("instagram", url, PwdInstagram.Password);
				}
			}
		});
	}

	private async void BtnCustomToggle_Click(object sender, RoutedEventArgs e)
	{
		await RunPlatformAction("custom", async delegate
		{
			if (RtmpStreamService.Instance.IsStreaming("custom"))
			{
				await StopPlatform("custom");
			}
			else
			{
				string url = TxtCustomUrl.Text.Trim();
				// Custom, like TikTok, needs only a URL to start.
				if (string.IsNullOrWhiteSpace(url))
				{
					MessageBox.Show("Ingresa la URL RTMP personalizada.", "Sin URL");
				}
				else
				{
					await StartPlatform("custom", url, PwdCustom.Password);
				}
			}
		});
	}

	private async void BtnMultistreamTodos_Click(object sender, RoutedEventArgs e)
	{
		int activeCount = RtmpStreamService.Instance.ActiveCount;
		int configured = CountConfiguredPlatforms();
		// Same test as RefreshMultistreamButton: when every configured platform is live, the
		// button stops everything instead of starting.
		if (configured > 0 && activeCount >= configured)
		{
			BtnMultistreamTodos.IsEnabled = false;
			BtnMultistreamTodos.Content = "Deteniendo...";
			string[] keys = new string[6] { "yt", "twitch", "fb", "instagram", "tiktok", "custom" };
			// ToList runs the Add calls right away, before the await. claimed holds only the keys
			// this call added, so the finally does not release a key that a running toggle still
			// owns.
			List<string> claimed = keys.Where((string k) => _busyKeys.Add(k)).ToList();
			try
			{
				await RtmpStreamService.Instance.StopAllAsync();
			}
			finally
			{
				foreach (string item in claimed)
				{
					_busyKeys.Remove(item);
				}
			}
			RefreshAllCards();
			return;
		}
		// Saved once here, because the starts below call StartAsync directly and do not go through
		// StartPlatform.
		SaveKeysToSettings();
		// StartAsync tasks are collected without awaiting, so all selected platforms connect at
		// the same time.
		var starts = new List<(string Name, string Key, Task<(bool Ok, string? Error)> Task)>();
		if (_busyKeys.Add("yt"))
		{
			// A platform is skipped, and its key released at once, if it is already live or
			// missing its key or URL. A platform that is busy elsewhere fails the Add and is left
			// alone.
			if (!RtmpStreamService.Instance.IsStreaming("yt") && !string.IsNullOrWhiteSpace(PwdYt.Password) && !string.IsNullOrWhiteSpace(TxtYtUrl.Text.Trim()))
			{
				starts.Add(("YouTube", "yt", RtmpStreamService.Instance.StartAsync("yt", TxtYtUrl.Text.Trim(), PwdYt.Password)));
			}
			else
			{
				_busyKeys.Remove("yt");
			}
		}
		if (_busyKeys.Add("twitch"))
		{
			if (!RtmpStreamService.Instance.IsStreaming("twitch") && !string.IsNullOrWhiteSpace(PwdTwitch.Password) && !string.IsNullOrWhiteSpace(TxtTwitchUrl.Text.Trim()))
			{
				starts.Add(("Twitch", "twitch", RtmpStreamService.Instance.StartAsync("twitch", TxtTwitchUrl.Text.Trim(), PwdTwitch.Password)));
			}
			else
			{
				_busyKeys.Remove("twitch");
			}
		}
		if (_busyKeys.Add("fb"))
		{
			if (!RtmpStreamService.Instance.IsStreaming("fb") && !string.IsNullOrWhiteSpace(PwdFb.Password) && !string.IsNullOrWhiteSpace(TxtFbUrl.Text.Trim()))
			{
				starts.Add(("Facebook", "fb", RtmpStreamService.Instance.StartAsync("fb", TxtFbUrl.Text.Trim(), PwdFb.Password)));
			}
			else
			{
				_busyKeys.Remove("fb");
			}
		}
		if (_busyKeys.Add("instagram"))
		{
			if (!RtmpStreamService.Instance.IsStreaming("instagram") && !string.IsNullOrWhiteSpace(PwdInstagram.Password) && !string.IsNullOrWhiteSpace(TxtInstagramUrl.Text.Trim()))
			{
				starts.Add(("Instagram", "instagram", RtmpStreamService.Instance.StartAsync("instagram", TxtInstagramUrl.Text.Trim(), PwdInstagram.Password)));
			}
			else
			{
				_busyKeys.Remove("instagram");
			}
		}
		if (_busyKeys.Add("tiktok"))
		{
			if (!RtmpStreamService.Instance.IsStreaming("tiktok") && !string.IsNullOrWhiteSpace(TxtTiktokUrl.Text.Trim()))
			{
				starts.Add(("TikTok", "tiktok", RtmpStreamService.Instance.StartAsync("tiktok", TxtTiktokUrl.Text.Trim(), PwdTiktok.Password)));
			}
			else
			{
				_busyKeys.Remove("tiktok");
			}
		}
		if (_busyKeys.Add("custom"))
		{
			if (!RtmpStreamService.Instance.IsStreaming("custom") && !string.IsNullOrWhiteSpace(TxtCustomUrl.Text.Trim()))
			{
				starts.Add(("Personalizado", "custom", RtmpStreamService.Instance.StartAsync("custom", TxtCustomUrl.Text.Trim(), PwdCustom.Password)));
			}
			else
			{
				_busyKeys.Remove("custom");
			}
		}
		if (starts.Count == 0)
		{
			// activeCount tells apart "everything configured is already live" from "nothing is
			// configured".
			MessageBox.Show((activeCount > 0) ? "Todas las plataformas configuradas ya están conectadas." : "Configura al menos una plataforma con sus keys primero.", "Multistream");
			return;
		}
		try
		{
			BtnMultistreamTodos.IsEnabled = false;
			BtnMultistreamTodos.Content = "Iniciando...";
			// If any StartAsync throws, this await rethrows, the failure dialog is skipped, and
			// the finally still releases every claimed key.
			await Task.WhenAll(starts.Select(((string Name, string Key, Task<(bool Ok, string? Error)> Task) s) => s.Task));
			RefreshAllCards();
			// Result does not block here because WhenAll has already finished every task. Failed
			// platforms are listed by display name.
			List<string> failures = (from s in starts
				where !s.Task.Result.Ok
				select "• " + s.Name + ": " + (s.Task.Result.Error ?? "Error desconocido")).ToList();
			if (failures.Count > 0)
			{
				MessageBox.Show("No se pudieron conectar todas las plataformas:\n\n" + string.Join("\n", failures), "Multistream — errores parciales", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
		finally
		{
			foreach (var start in starts)
			{
				_busyKeys.Remove(start.Key);
			}
		}
	}

	private void BtnShowFbKey_Click(object sender, RoutedEventArgs e)
	{
		CopyKey(PwdFb.Password);
	}

	private void BtnShowYtKey_Click(object sender, RoutedEventArgs e)
	{
		CopyKey(PwdYt.Password);
	}

	private void BtnShowTwitchKey_Click(object sender, RoutedEventArgs e)
	{
		CopyKey(PwdTwitch.Password);
	}

	/// <summary>
	/// Only Facebook, YouTube and Twitch have copy buttons. A blank key copies nothing.
	/// </summary>
	private static void CopyKey(string key)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return;
		}
		try
		{
			// Clipboard errors are swallowed, so a failed copy has no visible effect.
			System.Windows.Clipboard.SetText(key);
		}
		catch
		{
		}
	}
}
