/*
 * Plays one audio file at a time through one LibVLC engine and one MediaPlayer per instance.
 * PlayAsync completes when playback ends, fails, is cancelled or is replaced by another call. Each
 * call records its Playback as current under a lock. Stop, Dispose or a newer PlayAsync complete
 * that playback's task with false, and the PlayAsync that owns it then detaches its handlers and
 * releases the Media in its finally block.
 */
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;

namespace Elravik.App.Services;

/// <summary>
/// LibVLCSharp bir sarmalayıcı; <c>LibVLC</c>/<c>MediaPlayer</c> yerel bellekte
/// duran, uygulama ömrünce tek örnek tutulan nesneler.
/// <para>
/// Her çağrıda yeni örnek yaratılmıyor; <see cref="PlayAsync"/> mevcut
/// <see cref="MediaPlayer"/> üzerinden yürüyor. Her çalışta yalnızca
/// <see cref="Media"/> yaratılıp çalış bitince bırakılıyor.
/// </para>
/// </summary>
public class VlcAudioPlayer : IAudioPlayer
{
    /// <summary>
    /// Process-wide, so Core.Initialize runs once even when several instances are created.
    /// </summary>
    private static bool _initialized;
    private static readonly object _initLock = new();

    private readonly ILogger<VlcAudioPlayer> _logger;
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _player;

    private readonly object _sync = new();
    /// <summary>
    /// The playback being awaited; whoever swaps it out must also complete its task.
    /// </summary>
    private Playback? _current;
    private bool _disposed;

    public VlcAudioPlayer(ILogger<VlcAudioPlayer> logger)
    {
        _logger = logger;

        lock (_initLock)
        {
            if (!_initialized)
            {
                Core.Initialize();
                _initialized = true;
            }
        }

        _libVlc = new LibVLC();
        _player = new MediaPlayer(_libVlc);
    }

    public async Task PlayAsync(string filePath, CancellationToken ct = default)
    {
        if (_disposed)
        {
            return;
        }

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Ses dosyasi yok, calinmadi: {Path}", filePath);
            return;
        }

        // Ends any earlier playback first by completing its task with false, so its PlayAsync can
        // clean up.
        Stop();

        var playback = new Playback(new Media(_libVlc, filePath, FromType.FromPath));

        void OnEndReached(object? _, EventArgs __) => playback.Completion.TrySetResult(true);
        void OnError(object? _, EventArgs __)
        {
            _logger.LogWarning("libvlc ses calarken hata bildirdi: {Path}", filePath);
            playback.Completion.TrySetResult(false);
        }

        // Handlers are attached before Play, so a very short file cannot reach its end before
        // anyone is listening.
        _player.EndReached += OnEndReached;
        _player.EncounteredError += OnError;

        try
        {
            lock (_sync)
            {
                // Checked again under the lock because Dispose may have run since the first check;
                // the finally block still disposes the Media.
                if (_disposed)
                {
                    return;
                }

                _current = playback;
            }

            if (!_player.Play(playback.Media))
            {
                _logger.LogWarning("libvlc oynatmayi baslatamadi: {Path}", filePath);
                return;
            }

            // Cancellation only completes the task with false; stopping the player is left to the
            // finally block.
            using var registration = ct.Register(o => ((Playback)o!).Completion.TrySetResult(false), playback);
            await playback.Completion.Task.ConfigureAwait(false);
        }
        finally
        {
            try
            {
                _player.EndReached -= OnEndReached;
                _player.EncounteredError -= OnError;
            }
            catch
            {
            }

            bool stillCurrent = false;
            lock (_sync)
            {
                if (ReferenceEquals(_current, playback))
                {
                    _current = null;
                    stillCurrent = true;
                }
            }

            // The player is stopped only if this playback is still current; if Stop or a newer
            // PlayAsync has taken over, stopping here would cut off the newer sound.
            if (stillCurrent && ct.IsCancellationRequested)
            {
                try
                {
                    _player.Stop();
                }
                catch
                {
                }
            }

            // Media kendi native handle'ını taşıyor; oynatıldıktan sonra bırakıyoruz
            playback.Media.Dispose();
        }
    }

    public void Stop()
    {
        Playback? current;
        lock (_sync)
        {
            current = _current;
            _current = null;
        }

        current?.Completion.TrySetResult(false);

        try
        {
            _player.Stop();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        Playback? current;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            current = _current;
            _current = null;
        }

        current?.Completion.TrySetResult(false);

        try
        {
            _player.Stop();
        }
        catch
        {
        }

        _player.Dispose();
        _libVlc.Dispose();
    }

    private sealed class Playback
    {
        public Playback(Media media)
        {
            Media = media;
        }

        public Media Media { get; }

        /// <summary>
        /// Asynchronous continuations keep PlayAsync's cleanup from running inline on the thread
        /// that completes the task, such as a libvlc event callback or a caller of Stop.
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
