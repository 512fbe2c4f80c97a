/*
 * A floating remote control that turns each button's Tag into a channel, volume, deck, AutoDJ,
 * mute or on-air action. The selected channel lives in _channel and is kept in step with AppState
 * in both directions. Outside changes arrive through ChannelIndexChanged, and local changes go out
 * through UpdateDisplay. The channel count comes from the TvChannels list in settings, or from the
 * built-in Channels labels when that list is empty. Closing only hides the window, so one instance
 * keeps its state between uses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Views.RemoteControl;

/// <summary>
/// Ventana flotante del mando a distancia. Siempre encima del resto de ventanas.
/// El operador puede dejarla abierta mientras trabaja en la ventana principal.
/// </summary>
public partial class RemoteControlWindow : Window
{
    /// <summary>
    /// Zero-based channel index, wrapped or clamped against GetChannelCount whenever the buttons
    /// change it.
    /// </summary>
    private int _channel;

    /// <summary>
    /// These labels are shown only while the TvChannels list in settings is empty.
    /// </summary>
    private static readonly string[] Channels =
    {
        "CH  1 · StreamBoss TV",
        "CH  2 · Deportes 24h",
        "CH  3 · Música Non-Stop",
        "CH  4 · Películas & Series",
    };

    public RemoteControlWindow()
    {
        InitializeComponent();
        SyncVolDisplay();
        // Math.Max turns a negative shared index such as -1 into 0.
        _channel = Math.Max(0, AppState.CurrentChannelIndex);
        AppState.ChannelIndexChanged += OnChannelIndexChanged;
        Loaded += (_, _) =>
        {
            _ = AppSettingsService.Instance.Current.TvChannels; // primer acceso a la lista de canales
        };
    }

    private void OnChannelIndexChanged(int index)
    {
        // InvokeAsync runs the update on this window's dispatcher thread, where its text blocks
        // can be touched; the guard skips the redraw when the index already matches.
        Dispatcher.InvokeAsync(() =>
        {
            if (_channel == index) return;
            _channel = index;
            RefreshChannelText();
            SyncVolDisplay();
        });
    }

    /// <summary>
    /// Cancelling the close keeps this instance and its _channel and _dialBuffer values alive for
    /// the next Show.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Solo ocultar: el mando es no modal y siempre está disponible.
        e.Cancel = true;
        Hide();
    }

    private string _dialBuffer = "";

    private void RemoteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;

        // Los números se leen del Tag (no del texto del botón).
        var tag = btn.Tag?.ToString() ?? "";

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
                // With 4 channels, going up from 3 gives (3+1)%4 = 0.
                _channel = (_channel + 1) % GetChannelCount();
                UpdateDisplay();
                break;
            case "ch-":
                _dialBuffer = "";
                // The count is added before the modulo because C# % keeps the sign of a negative
                // left operand: from 0 this gives (0-1+4)%4 = 3 instead of -1.
                _channel = (_channel - 1 + GetChannelCount()) % GetChannelCount();
                UpdateDisplay();
                break;
            case "vol+":
                // Steps of 0.05 are clamped to the range 0 to 1, so 0.98 becomes 1 rather than
                // 1.03.
                RadioEngineService.Instance.MasterVolume = Math.Min(1f, RadioEngineService.Instance.MasterVolume + 0.05f);
                SyncVolDisplay();
                break;
            case "vol-":
                RadioEngineService.Instance.MasterVolume = Math.Max(0f, RadioEngineService.Instance.MasterVolume - 0.05f);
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
                // A buffer of "12" selects index 11, clamped to 3 when there are 4 channels. A
                // buffer of "0" gives -1, which is clamped to 0. OK with an empty buffer does
                // nothing.
                if (!string.IsNullOrEmpty(_dialBuffer) && int.TryParse(_dialBuffer, out int n))
                {
                    _channel = Math.Clamp(n - 1, 0, GetChannelCount() - 1);
                    _dialBuffer = "";
                    UpdateDisplay();
                }
                break;
            case "red":
                RadioEngineService.Instance.DeckA.Stop();
                RadioEngineService.Instance.DeckB.Stop();
                // These status texts stay on the display until the next channel redraw.
                TxtRemoteChannel.Text = "■  STOP";
                break;
            case "green":
                RadioEngineService.Instance.DeckA.Play();
                TxtRemoteChannel.Text = "▶  PLAY";
                break;
            case "yellow":
                var dj = RadioEngineService.Instance.AutoDJ;
                if (dj.IsEnabled)
                {
                    dj.Disable();
                    TxtRemoteChannel.Text = "AutoDJ  OFF";
                }
                else if (dj.Resume())
                {
                    TxtRemoteChannel.Text = "AutoDJ  ON";
                }
                else
                {
                    TxtRemoteChannel.Text = "AutoDJ: configuralo en RadioDJ";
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
                RadioEngineService.Instance.MasterVolume = Math.Max(0f, RadioEngineService.Instance.MasterVolume - 0.05f);
                SyncVolDisplay();
                break;
            case "right":
                RadioEngineService.Instance.MasterVolume = Math.Min(1f, RadioEngineService.Instance.MasterVolume + 0.05f);
                SyncVolDisplay();
                break;
            default:
                // Número de canal directo: se acumulan hasta dos dígitos y se confirma con OK.
                if (int.TryParse(tag, out int digit))
                {
                    // Up to two digits build up in the buffer, and a third starts over: 1, 2, 5
                    // gives "1", then "12", then "5".
                    _dialBuffer = _dialBuffer.Length >= 2 ? digit.ToString() : _dialBuffer + digit;
                    TxtRemoteChannel.Text = "CH  " + _dialBuffer;
                }
                break;
        }
    }

    /// <summary>
    /// The text is redrawn, the index is published, and a channel switch is requested only when the
    /// index fits TvChannels. Fallback labels are never sent to the TV.
    /// </summary>
    private void UpdateDisplay()
    {
        RefreshChannelText();

        // Propagar el índice al resto de la app y avisar a la TV actual.
        AppState.SetCurrentChannelIndex(_channel);
        var channels = AppSettingsService.Instance.Current.TvChannels;
        if (channels.Count > 0 && _channel < channels.Count)
        {
            AppState.RequestRemoteChannel(_channel);
        }

        SyncVolDisplay();
    }

    /// <summary>Pinta "CH n · canal"; si la pantalla TV no está abierta, indícalo sin perder el cambio.</summary>
    private void RefreshChannelText()
    {
        var channels = AppSettingsService.Instance.Current.TvChannels;
        if (channels.Count > 0 && _channel < channels.Count)
        {
            var ch = channels[_channel];
            TxtRemoteChannel.Text = $"CH  {_channel + 1} · {ch.Name}"
                + (AppState.IsTvScreenActive ? "" : "  ⚠ TV no está abierta");
        }
        else if (Channels.Length > 0)
        {
            // The clamp keeps the fallback label lookup in range, even for an index that came from
            // a longer settings list.
            TxtRemoteChannel.Text = Channels[Math.Clamp(_channel, 0, Channels.Length - 1)];
        }
    }

    private void SyncVolDisplay()
    {
        // The cast truncates, so a volume of 0.456 shows as 45.
        var pct = (int)(RadioEngineService.Instance.MasterVolume * 100);
        TxtRemoteVol.Text = $"VOL  {pct}";
    }

    private int GetChannelCount()
    {
        var ch = AppSettingsService.Instance.Current.TvChannels.Count;
        // Falling back to Channels.Length (4) keeps this value nonzero, so the modulo steps above
        // never divide by zero.
        return ch > 0 ? ch : Channels.Length;
    }

    private void ToggleOnAir()
    {
        // The toggle runs only when the owner's DataContext is a MainViewModel; otherwise the
        // display just shows OFF.
        if (Owner?.DataContext is ViewModels.MainViewModel main)
        {
            main.ToggleOnAirCommand.Execute(null);
            TxtRemoteChannel.Text = AppState.IsOnAir ? "●  ON AIR" : "○  OFF AIR";
        }
        else
        {
            TxtRemoteChannel.Text = "○  OFF";
        }
    }

    private void ToggleMute()
    {
        var engine = RadioEngineService.Instance;
        if (engine.MasterVolume > 0)
        {
            // Se guarda el volumen para restaurarlo al quitar el silencio.
            AppState.SavedMasterVolume = engine.MasterVolume;
            engine.MasterVolume = 0;
            TxtRemoteVol.Text = "MUTE";
        }
        else
        {
            // The saved volume is restored when it is above zero, or full volume (1.0) is used
            // otherwise.
            engine.MasterVolume = AppState.SavedMasterVolume > 0 ? AppState.SavedMasterVolume : 1.0f;
            SyncVolDisplay();
        }
    }
}
