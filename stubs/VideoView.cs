// Sustituto de LibVLCSharp.WPF.VideoView (no servido por NuGet aquí). Es un renderizador:
// aquí solo un control WPF que guarda su MediaPlayer; no dibuja vídeo.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
