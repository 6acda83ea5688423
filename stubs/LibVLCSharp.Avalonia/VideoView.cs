// Stand-in for LibVLCSharp.Avalonia's VideoView (the published 3.8.5 package targets Avalonia 11 and
// throws on Avalonia 12). A NativeControlHost whose native child window is handed to the MediaPlayer
// as its drawable: XWindow on Linux, Hwnd on Windows, NsObject on macOS.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using LibVLCSharp.Shared;

namespace LibVLCSharp.Avalonia;

/// <summary>
/// Hands the native child window's handle to the assigned MediaPlayer while both exist. It clears
/// that handle when the player is replaced or the window is destroyed, using the drawable property
/// for the current operating system.
/// </summary>
public class VideoView : NativeControlHost
{
    public static readonly DirectProperty<VideoView, MediaPlayer?> MediaPlayerProperty =
        AvaloniaProperty.RegisterDirect<VideoView, MediaPlayer?>(nameof(MediaPlayer), v => v.MediaPlayer, (v, p) => v.MediaPlayer = p);

    private MediaPlayer? _mediaPlayer;
    private IPlatformHandle? _handle;

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            Detach();
            SetAndRaise(MediaPlayerProperty, ref _mediaPlayer, value);
            Attach();
        }
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        _handle = base.CreateNativeControlCore(parent);
        Attach();
        return _handle;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        Detach();
        _handle = null;
        base.DestroyNativeControlCore(control);
    }

    private void Attach()
    {
        if (_mediaPlayer is null || _handle is null) return;
        if (OperatingSystem.IsWindows()) _mediaPlayer.Hwnd = _handle.Handle;
        else if (OperatingSystem.IsMacOS()) _mediaPlayer.NsObject = _handle.Handle;
        else _mediaPlayer.XWindow = (uint)_handle.Handle;
    }

    private void Detach()
    {
        if (_mediaPlayer is null || _handle is null) return;
        if (OperatingSystem.IsWindows()) _mediaPlayer.Hwnd = IntPtr.Zero;
        else if (OperatingSystem.IsMacOS()) _mediaPlayer.NsObject = IntPtr.Zero;
        else _mediaPlayer.XWindow = 0;
    }
}
