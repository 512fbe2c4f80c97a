/*
 * Runs a WPF remote-control panel whose buttons, identified by their Tag strings, drive channel
 * navigation, numeric dialing, master volume, deck transport, AutoDJ and the on-air state. The
 * selected channel lives in _channel and is pushed to the shared AppState by UpdateDisplay.
 * AppState events come back in through the dispatcher, so channel changes made elsewhere show
 * here. Channel data comes from the TvChannels list in the settings, and when that list is empty,
 * navigation still cycles over four channel numbers. All instances reuse one static pop-out
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.ViewModels;

namespace StreamBoss.Views.RemoteControl;

public partial class RemoteControlView : UserControl
{
    /// <summary>
    /// Zero-based index into TvChannels, shown to the user as index + 1.
    /// </summary>
    private int _channel = 0;
    /// <summary>
    /// Keypad digits typed so far, at most two; nothing changes channel until "ok" commits them.
    /// </summary>
    private string _dialBuffer = "";
    /// <summary>
    /// Static, so every instance of the view shows or focuses the same pop-out while it is still
    /// loaded.
    /// </summary>
    private static Window? _popout;

    public RemoteControlView()
    {
        InitializeComponent();

        // These are static events, so the Unloaded handler must remove both handlers; otherwise
        // AppState would keep this control alive and keep updating it.
        AppState.StatsRefreshed += OnStatsRefreshed;
        AppState.ChannelIndexChanged += OnChannelIndexChanged;

        Unloaded += (_, _) =>
        {
            AppState.StatsRefreshed -= OnStatsRefreshed;
            AppState.ChannelIndexChanged -= OnChannelIndexChanged;
        };

        // Max clamps a negative stored index to channel 0.
        _channel = Math.Max(0, AppState.CurrentChannelIndex);
        LoadChannelGuide();
        SyncVolDisplay();
        // Called once here to fill the stats text at once, rather than waiting for the first
        // refresh event.
        OnStatsRefreshed();
    }

    private void OnChannelIndexChanged(int index)
    {
        // The event may be raised off the UI thread, so the update is marshalled. The equality
        // check skips redundant work, and this path avoids UpdateDisplay so the index is not
        // published back into AppState.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_channel == index) return;
            _channel = index;
            RefreshChannelText();
            SyncVolDisplay();
        });
    }

    // ── Guide ─────────────────────────────────────────────────────────────────

    private void LoadChannelGuide()
    {
        var channels = AppSettingsService.Instance.Current.TvChannels;
        // Only a non-empty list publishes a channel on load, so an empty configuration leaves
        // AppState untouched.
        GuideChannelList.ItemsSource = channels.Count > 0 ? channels : null;
        if (channels.Count > 0) UpdateDisplay();
    }

    private void OnStatsRefreshed()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var listeners = AppState.Listeners + AppState.TvViewers;
            // Adds radio listeners and TV viewers and formats the sum with thousands separators
            // for the current culture.
            TxtListeners.Text = listeners > 0 ? $"{listeners:N0} oyentes/viewers" : "Sin oyentes";
            TxtOnAirBadge.Text = AppState.IsOnAir ? "EN VIVO" : "OFF AIR";
            // An empty title keeps whatever program text was already shown.
            if (!string.IsNullOrEmpty(AppState.NowPlayingTitle))
                TxtNowProgram.Text = AppState.NowPlayingTitle;
        });
    }

    // ── Botón popout ──────────────────────────────────────────────────────────

    private void BtnPopOut_Click(object sender, RoutedEventArgs e)
    {
        // A closed window is no longer loaded, so a fresh one is created instead of reusing it.
        if (_popout is null || !_popout.IsLoaded)
            _popout = new RemoteControlWindow { Owner = Window.GetWindow(this) };

        if (_popout.IsVisible)
            _popout.Focus();
        else
            _popout.Show();
    }

    // ── Guide ─────────────────────────────────────────────────────────────────

    private void GuideChannel_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is LiveChannel ch)
        {
            // Find index of this channel in the list
            var channels = AppSettingsService.Instance.Current.TvChannels;
            // IndexOf relies on the channel's equality; if it finds nothing, _channel is kept and
            // UpdateDisplay republishes the current index.
            int idx = channels.IndexOf(ch);
            if (idx >= 0)
                _channel = idx;
            UpdateDisplay();
        }
    }

    // ── Button clicks ─────────────────────────────────────────────────────────

    private void RemoteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        string tag = btn.Tag?.ToString() ?? "";

        switch (tag)
        {
            case "power":
                ToggleOnAir();
                break;
            case "source":
                _dialBuffer = "";
                UpdateDisplay();
                break;
            case "ch+":
                _dialBuffer = "";
                // Wraps forward: with 5 channels, index 4 becomes 0.
                _channel = (_channel + 1) % GetChannelCount();
                UpdateDisplay();
                break;
            case "ch-":
                _dialBuffer = "";
                // Adding the count before the modulo keeps the result non-negative: index 0 with 5
                // channels gives (0 - 1 + 5) % 5 = 4.
                _channel = (_channel - 1 + GetChannelCount()) % GetChannelCount();
                UpdateDisplay();
                break;
            case "vol+":
                var eng = RadioEngineService.Instance;
                // Volume moves in 0.05 steps and is clamped to the range 0 to 1.
                eng.MasterVolume = Math.Min(1.0f, eng.MasterVolume + 0.05f);
                SyncVolDisplay();
                break;
            case "vol-":
                var eng2 = RadioEngineService.Instance;
                eng2.MasterVolume = Math.Max(0.0f, eng2.MasterVolume - 0.05f);
                SyncVolDisplay();
                break;
            case "prev":
                _dialBuffer = "";
                _channel = (_channel - 1 + GetChannelCount()) % GetChannelCount();
                UpdateDisplay();
                break;
            case "next":
                _dialBuffer = "";
                _channel = (_channel + 1) % GetChannelCount();
                UpdateDisplay();
                break;
            case "ok":
                // Typing "1", "2" and then "ok" parses 12, which becomes index 11, clamped to the
                // last channel. When the buffer is empty, "ok" does nothing.
                if (!string.IsNullOrEmpty(_dialBuffer) && int.TryParse(_dialBuffer, out int chNum))
                {
                    _channel = Math.Clamp(chNum - 1, 0, GetChannelCount() - 1);
                    _dialBuffer = "";
                    UpdateDisplay();
                }
                break;
            case "red":
                // Red stops both decks, while green below only starts DeckA.
                RadioEngineService.Instance.DeckA.Stop();
                RadioEngineService.Instance.DeckB.Stop();
                TxtRemoteChannel.Text = "■  STOP";
                break;
            case "green":
                RadioEngineService.Instance.DeckA.Play();
                TxtRemoteChannel.Text = "▶  PLAY";
                break;
            case "yellow":
                // Resume / disable AutoDJ
                var autoDJ = RadioEngineService.Instance.AutoDJ;
                if (autoDJ.IsEnabled)
                {
                    autoDJ.Disable();
                    TxtRemoteChannel.Text = "AutoDJ  OFF";
                }
                else
                {
                    var resumed = autoDJ.Resume();
                    // When Resume returns false, a hint is shown and AutoDJ stays off.
                    TxtRemoteChannel.Text = resumed ? "AutoDJ  ON" : "AutoDJ: configuralo en RadioDJ";
                }
                break;
            case "blue":
                ToggleMute();
                break;
            case "up":
                _dialBuffer = "";
                _channel = (_channel + 1) % GetChannelCount();
                UpdateDisplay();
                break;
            case "down":
                _dialBuffer = "";
                _channel = (_channel - 1 + GetChannelCount()) % GetChannelCount();
                UpdateDisplay();
                break;
            case "left":
                var engL = RadioEngineService.Instance;
                engL.MasterVolume = Math.Max(0.0f, engL.MasterVolume - 0.05f);
                SyncVolDisplay();
                break;
            case "right":
                var engR = RadioEngineService.Instance;
                engR.MasterVolume = Math.Min(1.0f, engR.MasterVolume + 0.05f);
                SyncVolDisplay();
                break;
            default:
                if (int.TryParse(tag, out int digit))
                {
                    // A third digit starts a new buffer: "12" followed by 3 becomes "3".
                    _dialBuffer = _dialBuffer.Length >= 2 ? digit.ToString() : _dialBuffer + digit.ToString();
                    TxtRemoteChannel.Text = "CH  " + _dialBuffer;
                }
                break;
        }
    }

    // ── Display helpers ───────────────────────────────────────────────────────

    private void UpdateDisplay()
    {
        RefreshChannelText();
        // The index is always published, but a channel request is made only when it points at a
        // real entry; with the four-channel fallback, only the index is shared.
        AppState.SetCurrentChannelIndex(_channel);

        var channels = AppSettingsService.Instance.Current.TvChannels;
        if (channels.Count > 0 && _channel < channels.Count)
            AppState.RequestRemoteChannel(_channel);

        SyncVolDisplay();
    }

    private void RefreshChannelText()
    {
        var channels = AppSettingsService.Instance.Current.TvChannels;
        bool screenActive = AppState.IsTvScreenActive;
        string tvHint = screenActive ? "" : "   ⚠ TV no está abierta";
        // Without a matching channel, only the channel number line changes and the other texts
        // keep their last values.
        if (channels.Count > 0 && _channel < channels.Count)
        {
            var ch = channels[_channel];
            TxtRemoteChannel.Text = $"CH  {_channel + 1} · {ch.Name}";
            TxtNowChannel.Text = ch.Name;
            TxtNowProgram.Text = (ch.IsOnAir ? "● En vivo" : "Fuera de aire") + tvHint;
        }
        else
        {
            TxtRemoteChannel.Text = $"CH  {_channel + 1}";
        }
    }

    private void SyncVolDisplay()
    {
        // The cast truncates toward zero instead of rounding.
        int vol = (int)(RadioEngineService.Instance.MasterVolume * 100);
        TxtRemoteVol.Text = $"VOL  {vol}";
    }

    private int GetChannelCount()
    {
        var ch = AppSettingsService.Instance.Current.TvChannels;
        // The fallback of 4 also keeps the modulo arithmetic in the click handler from dividing by
        // zero.
        return ch.Count > 0 ? ch.Count : 4;
    }

    // ── Quick actions ─────────────────────────────────────────────────────────

    private void ToggleOnAir()
    {
        var readerW = Window.GetWindow(this);
        // This works only when the hosting window's DataContext is a MainViewModel; otherwise the
        // remote just shows OFF and leaves the on-air state unchanged.
        if (readerW?.DataContext is MainViewModel mvm)
        {
            mvm.ToggleOnAirCommand.Execute(null);
            TxtRemoteChannel.Text = AppState.IsOnAir ? "●  ON AIR" : "○  OFF AIR";
        }
        else
        {
            TxtRemoteChannel.Text = "○  OFF";
        }
    }

    private void ToggleMute()
    {
        var eng = RadioEngineService.Instance;
        if (eng.MasterVolume > 0)
        {
            // The level is stored in AppState so unmuting restores it. If no positive level was
            // saved, for example after turning the volume down to 0 by hand, unmuting restores
            // full volume of 1.0.
            AppState.SavedMasterVolume = eng.MasterVolume;
            eng.MasterVolume = 0;
            TxtRemoteVol.Text = "MUTE";
        }
        else
        {
            eng.MasterVolume = AppState.SavedMasterVolume > 0 ? AppState.SavedMasterVolume : 1.0f;
            SyncVolDisplay();
        }
    }
}
