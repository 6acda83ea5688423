namespace Elravik.App.Services;

/// <summary>Ses dosyası oynatıcısı.</summary>
public interface IAudioPlayer : IDisposable
{
    /// <summary>Ses dosyasını oynatır. <paramref name="ct"/> iptal edilebilir.</summary>
    Task PlayAsync(string filePath, CancellationToken ct = default);

    /// <summary>Oynatmayı durdurur.</summary>
    void Stop();
}
