/*
 * Plays one video file in the window with LibVLC and closes the window when playback ends, when
 * Escape, Space or Enter is pressed, when the pointer is pressed, or when player setup throws.
 * These triggers all go through Kapat, whose flag makes repeated requests harmless. OnClosed then
 * hands the player and library to a background task that disposes them after a delay.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.Avalonia;

namespace Elravik.App.Views;

public partial class TestVideoWindow : Window
{
    private LibVLC? _libVLC;
    private MediaPlayer? _mediaPlayer;
    private readonly string _videoPath;
    /// <summary>
    /// Set by the first Kapat call, so later key, pointer or end-of-playback requests do not call
    /// Close again.
    /// </summary>
    private bool _kapaniyor;

    // Designer desteği için parametresiz kurucu
    public TestVideoWindow() : this(string.Empty)
    {
    }

    public TestVideoWindow(string videoPath)
    {
        InitializeComponent();
        _videoPath = videoPath;

        // Klavye tuşu ile kapatma
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.Space || e.Key == Key.Enter)
            {
                e.Handled = true;
                Kapat();
            }
        };

        // Tıklama ile kapatma
        PointerPressed += (_, _) => Kapat();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        try
        {
            Core.Initialize();
            _libVLC = new LibVLC("--no-osd");
            _mediaPlayer = new MediaPlayer(_libVLC);

            // Bittiğinde otomatik pencere kapatma
            _mediaPlayer.EndReached += (_, _) => Dispatcher.UIThread.Post(Kapat);

            var videoView = this.FindControl<VideoView>("VideoView");
            if (videoView is not null)
                videoView.MediaPlayer = _mediaPlayer;

            using var media = new Media(_libVLC, _videoPath, FromType.FromPath);
            _mediaPlayer.Play(media);
        }
        catch (Exception)
        {
            Kapat();
        }

        // Klavye odaklan
        Focus();
    }

    private void Kapat()
    {
        if (_kapaniyor) return;
        _kapaniyor = true;

        // Pencereyi kapat — OnClosed'da player'ı async olarak dispose edeceğiz
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // MediaPlayer ve LibVLC'yi arka plan thread'de dispose et — UI thread'i bloklamasın
        var mp = _mediaPlayer;
        var lv = _libVLC;
        // Clearing the fields hands the player and library to the background task alone, so the
        // window keeps no references to them.
        _mediaPlayer = null;
        _libVLC = null;

        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            // Each Dispose is wrapped separately, so a failure in the player still lets the LibVLC
            // instance it was created from be disposed afterwards.
            try { mp?.Dispose(); } catch { }
            try { lv?.Dispose(); } catch { }
        });

        base.OnClosed(e);
    }
}
