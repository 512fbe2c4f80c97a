/*
 * Deck transport for the studio view: most helpers pick `_deckA` or `_deckB` from the "A"/"B" deck
 * letter, act on that audio object, then have RadioEngineService reapply volumes or redraw the
 * deck card. Position sliders use a 0–100 percent scale. While a drag flag is set, value changes
 * only update the time labels, and the seek itself happens once, when the drag completes. Volume
 * sliders turn the slider value into a fractional channel volume on the engine.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using StreamBoss.Models;
using StreamBoss.Services;
using StreamBoss.Services.Audio;
using StreamBoss.Utils;

namespace StreamBoss.Views.Estudio;

public partial class EstudioView
{
    /// <summary>
    /// Moves the deck by a signed number of seconds, clamped to [0, Duration]. For example, at 0:05
    /// with seconds = -10 the target is -0:05, which clamps to 0:00. A zero Duration counts as
    /// nothing loaded, so the call does nothing.
    /// </summary>
    private void SeekRelative(string deck, int seconds)
    {
        var audio = deck == "A" ? _deckA : _deckB;
        if (audio.Duration == TimeSpan.Zero) return;
        var pos = audio.Position + TimeSpan.FromSeconds(seconds);
        pos = pos < TimeSpan.Zero ? TimeSpan.Zero : pos > audio.Duration ? audio.Duration : pos;
        audio.Seek(pos);
        UpdateDeckPosition(deck);
    }

    /// <summary>
    /// Loads the track after the deck's current file, in the order the media browser last showed.
    /// If no file is loaded, or the file is not in that list, it starts from the first row. Past
    /// the end it does nothing: with 3 paths and the deck on index 2, next = 3 is out of range.
    /// </summary>
    private void LoadNextFromMediaBrowser(string deck)
    {
        if (_mediaBrowserOrderedPaths.Count == 0) return;
        var audio = deck == "A" ? _deckA : _deckB;
        int idx = audio.FilePath != null ? _mediaBrowserOrderedPaths.IndexOf(audio.FilePath) : -1;
        int next = idx < 0 ? 0 : idx + 1;
        if (next >= _mediaBrowserOrderedPaths.Count) return;
        RadioEngineService.Instance.LoadDeck(deck, _mediaBrowserOrderedPaths[next]);
    }

    /// <summary>
    /// Pauses a playing deck or starts a stopped one. Starting needs a loaded track (non-zero
    /// Duration). When AutoDJ is enabled, a deck started by hand becomes its active deck.
    /// </summary>
    private void TogglePlay(string deck)
    {
        var audio = deck == "A" ? _deckA : _deckB;
        if (audio.IsPlaying) audio.Pause();
        else
        {
            if (audio.Duration == TimeSpan.Zero) return;
            audio.Play();
            if (RadioEngineService.Instance.AutoDJ.IsEnabled)
                RadioEngineService.Instance.AutoDJ.SetActiveDeck(deck);
        }
        // Runs after either branch, so engine volumes and the deck card follow the new play state.
        RadioEngineService.Instance.ApplyDeckVolumes();
        RefreshDeckCard(deck);
    }

    private void StopDeck(string deck)
    {
        (deck == "A" ? _deckA : _deckB).Stop();
        RadioEngineService.Instance.ApplyDeckVolumes();
        RefreshDeckCard(deck);
    }

    #region Position slider

    private void BtnDeckALoad_Click(object sender, System.Windows.RoutedEventArgs e) => LoadDeckFile("A");
    private void BtnDeckBLoad_Click(object sender, System.Windows.RoutedEventArgs e) => LoadDeckFile("B");

    /// <summary>
    /// Cancelling the dialog leaves the deck untouched; otherwise the engine loads the chosen path
    /// into that deck.
    /// </summary>
    private void LoadDeckFile(string deck)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Cargar archivo en Deck " + deck,
            Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.aac;*.m4a|Todos|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        RadioEngineService.Instance.LoadDeck(deck, dlg.FileName);
    }

    /// <summary>
    /// The drag flags mark a thumb drag in progress: ValueChanged previews labels only while they
    /// are set, and the seek waits for DragCompleted.
    /// </summary>
    private void SliderDeckAPos_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _draggingA = true;
    private void SliderDeckBPos_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _draggingB = true;

    private void SliderDeckAPos_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // The seek happens once, at release, rather than on every intermediate slider value.
        _draggingA = false;
        SeekFromSlider("A");
    }

    private void SliderDeckBPos_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _draggingB = false;
        SeekFromSlider("B");
    }

    private void SliderDeckAPos_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made while `_updatingSliderA` is set are ignored, as are changes outside a drag.
        if (_draggingA && !_updatingSliderA)
            UpdateDeckPositionLabelsOnly("A", e.NewValue);
    }

    private void SliderDeckBPos_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_draggingB && !_updatingSliderB)
            UpdateDeckPositionLabelsOnly("B", e.NewValue);
    }

    /// <summary>
    /// Turns a slider percent into a time. With a 200 s track at 25, ts is 50 s, shown via
    /// FormatTime as the position, and the remaining 150 s is shown with a leading "-".
    /// </summary>
    private void UpdateDeckPositionLabelsOnly(string deck, double percent)
    {
        var audio = deck == "A" ? _deckA : _deckB;
        if (audio.Duration == TimeSpan.Zero) return;
        var ts       = TimeSpan.FromSeconds(audio.Duration.TotalSeconds * percent / 100);
        var txtPos   = deck == "A" ? TxtDeckAPos : TxtDeckBPos;
        var txtRemain= deck == "A" ? TxtDeckARemain : TxtDeckBRemain;
        txtPos.Text    = FormatTime(ts);
        txtRemain.Text = "-" + FormatTime(audio.Duration - ts);
    }

    /// <summary>
    /// Seeks to the same percent of Duration as the slider's final value. Nothing happens when no
    /// track is loaded.
    /// </summary>
    private void SeekFromSlider(string deck)
    {
        var audio  = deck == "A" ? _deckA : _deckB;
        var slider = deck == "A" ? SliderDeckAPos : SliderDeckBPos;
        if (audio.Duration == TimeSpan.Zero) return;
        audio.Seek(TimeSpan.FromSeconds(audio.Duration.TotalSeconds * slider.Value / 100.0));
    }
    #endregion

    #region Volume sliders

    /// <summary>
    /// The slider value is divided by 100, so 75 becomes 0.75f on the engine.
    /// </summary>
    private void SliderDeckAVol_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) =>
        RadioEngineService.Instance.ChannelVolumeA = (float)(e.NewValue / 100.0);

    private void SliderDeckBVol_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) =>
        RadioEngineService.Instance.ChannelVolumeB = (float)(e.NewValue / 100.0);
    #endregion

    /// <summary>
    /// Falls back to gray when the key is missing or is not a Brush, so callers get a non-null
    /// brush.
    /// </summary>
    private static System.Windows.Media.Brush GetBrush(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush
        ?? System.Windows.Media.Brushes.Gray;
}
