// Stand-in for LibVLCSharp.WPF's VideoView, whose package is not served here. It is a renderer
// stand-in: it shows its Content (the window's overlay) and keeps the MediaPlayer it is given,
// but draws no video. A Windows build that plays video uses the real LibVLCSharp.WPF package.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
