using ElravikServer;
using Microsoft.AspNetCore.Builder;

namespace Elravik.Tests;

/// <summary>
/// The stand-in school server (stubs/ElravikServer) in-process on a free 127.0.0.1 port. It can be
/// stopped and started again on the same port (with other options), so the program, which reads
/// its server address once at start, keeps talking to it.
/// </summary>
public sealed class SunucuFixture : IAsyncDisposable
{
    public const string Telefon = "05551112233";
    public const string Sifre = "Ogretmen.123";
    public const int OkulId = 7;

    private WebApplication? _app;
    private int _port;
    public string BaseUrl { get; private set; } = string.Empty;
    public string ManifestUrl => BaseUrl + "updates/manifest.json";

    public static async Task<SunucuFixture> BaslatAsync()
    {
        var s = new SunucuFixture();
        await s.YenidenBaslatAsync();
        return s;
    }

    /// <summary>Stops the running server and starts a fresh one (tokens and posted answers are gone) on the same port.</summary>
    /// <param name="ayar">Changes the defaults (update version, wrong SHA...).</param>
    public async Task YenidenBaslatAsync(Action<SunucuSecenekleri>? ayar = null)
    {
        await DisposeAsync();
        var s = new SunucuSecenekleri { Sessiz = true };
        ayar?.Invoke(s);
        s.Port = _port;
        (_app, BaseUrl) = await ElravikSunucu.BaslatAsync(s);
        _port = new Uri(BaseUrl).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
