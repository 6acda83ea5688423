using ElravikServer;
using Microsoft.AspNetCore.Builder;

namespace Elravik.Tests;

/// <summary>
/// Starts a fresh stand-in school server (stubs/ElravikServer) in-process on a free 127.0.0.1 port.
/// <c>await using var s = await SunucuFixture.BaslatAsync();</c> then point clients at <see cref="BaseUrl"/>
/// (ends with '/'), e.g. <c>new HttpClient { BaseAddress = new Uri(s.BaseUrl) }</c>.
/// </summary>
public sealed class SunucuFixture : IAsyncDisposable
{
    public const string Telefon = "05551112233";
    public const string Sifre = "Ogretmen.123";
    public const int OkulId = 7;

    private readonly WebApplication _app;
    public string BaseUrl { get; }
    public string ManifestUrl => BaseUrl + "updates/manifest.json";

    private SunucuFixture(WebApplication app, string baseUrl) { _app = app; BaseUrl = baseUrl; }

    /// <param name="ayar">Changes the defaults (update version, wrong SHA, token lifetime...); Port is forced to 0.</param>
    public static async Task<SunucuFixture> BaslatAsync(Action<SunucuSecenekleri>? ayar = null)
    {
        var s = new SunucuSecenekleri { Sessiz = true };
        ayar?.Invoke(s);
        s.Port = 0;
        var (app, adres) = await ElravikSunucu.BaslatAsync(s);
        return new SunucuFixture(app, adres);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
