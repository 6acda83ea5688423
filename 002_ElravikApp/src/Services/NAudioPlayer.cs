/*
 * Plays one audio file at a time with NAudio. Each PlayAsync call builds a Playback that holds the
 * file reader, the output device and a completion source. Under _sync, _current points at the
 * active Playback, so Stop or a newer call can complete it early. The call that created a Playback
 * disposes it in its finally block, whoever ended playback.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace Elravik.App.Services;

/// <summary>
/// Windows ses oynatıcısı (NAudio). VlcAudioPlayer ile aynı sözleşme: dosya yoksa uyarı loglanıp
/// dönülür; yeni çalma eskisini durdurur; görev çalma bitince, Stop'ta ya da iptalde tamamlanır.
/// </summary>
[SupportedOSPlatform("windows")]
public class NAudioPlayer : IAudioPlayer
{
    private readonly ILogger<NAudioPlayer> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// The active playback, or null; read and written only under _sync.
    /// </summary>
    private Playback? _current;
    private bool _disposed;

    public NAudioPlayer(ILogger<NAudioPlayer> logger)
    {
        _logger = logger;
    }

    public async Task PlayAsync(string filePath, CancellationToken ct = default)
    {
        // This is a quick check without the lock; _disposed is checked again under _sync before
        // playback starts.
        if (_disposed)
        {
            return;
        }

        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Ses dosyasi yok, calinmadi: {Path}", filePath);
            return;
        }

        // Önceki ses biter; onun PlayAsync'i tamamlanır.
        Stop();

        Playback playback;
        AudioFileReader? reader = null;
        WaveOutEvent? output = null;
        try
        {
            reader = new AudioFileReader(filePath);
            output = new WaveOutEvent();
            // Init can throw for an unusable device or format; whatever was already created is
            // disposed in the catch.
            output.Init(reader);
            playback = new Playback(reader, output);
        }
        catch (Exception ex)
        {
            output?.Dispose();
            reader?.Dispose();
            _logger.LogWarning(ex, "Ses dosyasi acilamadi: {Path}", filePath);
            return;
        }

        // PlaybackStopped hem dosya sonunda hem Stop() çağrısında gelir.
        playback.Output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is not null)
                _logger.LogWarning(e.Exception, "NAudio ses calarken hata bildirdi: {Path}", filePath);
            // This gives true for a natural end without error; TrySetResult keeps any earlier
            // false from Stop or cancellation.
            playback.Completion.TrySetResult(e.Exception is null);
        };

        try
        {
            lock (_sync)
            {
                // If Dispose ran after construction, the finally block releases the playback
                // without playing it.
                if (_disposed)
                {
                    return;
                }

                _current = playback;
            }

            // Play returns at once; WaveOutEvent plays on its own thread.
            playback.Output.Play();

            // Cancellation sets false rather than cancelling the task, so no
            // OperationCanceledException reaches the caller.
            using var registration = ct.Register(o => ((Playback)o!).Completion.TrySetResult(false), playback);
            await playback.Completion.Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "NAudio oynatmayi baslatamadi: {Path}", filePath);
        }
        finally
        {
            lock (_sync)
            {
                // Yalnızca hâlâ geçerli olan çağrı kaydı temizler; yerine geçen yeni çalma sürer.
                if (ReferenceEquals(_current, playback))
                {
                    // For example, while A is playing, B starts: B's Stop clears _current and B
                    // stores itself, so A's finally leaves B in place.
                    _current = null;
                }
            }

            playback.Dispose();
        }
    }

    public void Stop()
    {
        Playback? current;
        lock (_sync)
        {
            // Taking and clearing _current in one locked step lets only one Stop act on a given
            // playback.
            current = _current;
            _current = null;
        }

        if (current is null)
        {
            return;
        }

        // Completion is set first, so the waiting PlayAsync resumes even if Output.Stop throws.
        current.Completion.TrySetResult(false);
        try
        {
            current.Output.Stop();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // It is set under _sync so that the locked check in PlayAsync sees it.
            _disposed = true;
        }

        Stop();
    }

    private sealed class Playback : IDisposable
    {
        public Playback(AudioFileReader reader, WaveOutEvent output)
        {
            Reader = reader;
            Output = output;
        }

        public AudioFileReader Reader { get; }
        public WaveOutEvent Output { get; }

        /// <summary>
        /// Asynchronous continuations stop PlayAsync's finally block, which disposes the output,
        /// from running inline inside Stop or NAudio's PlaybackStopped handler.
        /// </summary>
        public TaskCompletionSource<bool> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Çıkış önce durdurulur (iptalde hâlâ çalıyor olabilir), sonra bırakılır.</summary>
        public void Dispose()
        {
            try { Output.Stop(); } catch { }
            Output.Dispose();
            Reader.Dispose();
        }
    }
}
