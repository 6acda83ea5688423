using System.IO.Compression;
using System.Text.Json;
using Elravik.App.Configuration;
using Elravik.App.Models;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using Avalonia.Controls;

namespace Elravik.Tests;

/// <summary>UpdateService against the stand-in server's manifest and zip. One class: the tests share update.pending.</summary>
public class UpdateTests
{
    private static readonly string FlagPath = Path.Combine(DbPaths.GetAppDataDirectory(), "update.pending");
    private static readonly string ZipPath = Path.Combine(DbPaths.GetAppDataDirectory(), "pending_update", "update.zip");

    private static UpdateService Servis(SunucuFixture s, List<string> mesajlar)
    {
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var u = new UpdateService(factory,
            Options.Create(new UpdaterSettings { VersionCheckUrl = s.ManifestUrl, ModuleName = "elravik", RequireHashVerification = true }),
            NullLogger<UpdateService>.Instance);
        u.CleanupPendingUpdate();
        u.StatusMessageChanged += (m, _) => { lock (mesajlar) mesajlar.Add(m); };
        return u;
    }

    [Fact]
    public async Task Yeni_surum_indirilir_dogrulanir_ve_bekleyen_olarak_isaretlenir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.2.0");
        var mesajlar = new List<string>();
        var u = Servis(s, mesajlar);

        var sonuc = await u.CheckForUpdateAsync();
        Assert.True(sonuc.IsUpdateAvailable);
        Assert.Equal(("1.0.0", "1.2.0"), (sonuc.LocalVersion, sonuc.RemoteVersion));
        Assert.True(await u.DownloadUpdateAsync(sonuc));
        Assert.Contains("İndirildi", mesajlar);
        Assert.Equal("1.2.0", u.GetPendingVersion());
        using var zip = ZipFile.OpenRead(ZipPath);
        using var oku = new StreamReader(zip.GetEntry("version.txt")!.Open());
        Assert.Equal("1.2.0", oku.ReadToEnd());
    }

    private sealed class Gezinme : INavigationService
    {
        public void NavigateTo<TView>() where TView : Control { }
        public void GoBack() { }
        public event Action<Control>? Navigated { add { } remove { } }
    }

    [Fact]
    public async Task Ayarlar_denetle_indirir_Ana_sayfa_sorar_Daha_sonra_bu_surum_icin_gizler()
    {
        await using var up = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.2.0");
        await using var o = await SenkronOrtami.KurAsync(s =>
        {
            s.Configure<UpdaterSettings>(u => { u.VersionCheckUrl = up.ManifestUrl; u.RequireHashVerification = true; });
            s.AddSingleton<INavigationService, Gezinme>();
            s.AddTransient<SettingsViewModel>();
            s.AddTransient<HomeViewModel>();
        });
        o.Al<UpdateService>().CleanupPendingUpdate();

        var ayar = o.Al<SettingsViewModel>();
        await ayar.GuncellemeKontrolCommand.ExecuteAsync(null);
        Assert.Equal("İndirildi! Uygulama yeniden başlatılınca güncellenecek.", ayar.UpdateStatus);

        var home = o.Al<HomeViewModel>();
        home.AttachAlici();
        Assert.True(home.InstallPromptVisible);
        Assert.Equal("Yeni sürüm v1.2.0 indirildi. Yüklensin mi?", home.InstallPromptText);
        home.InstallLaterCommand.Execute(null);
        home.DetachAlici();
        var yeni = o.Al<HomeViewModel>();
        yeni.AttachAlici();
        Assert.False(home.InstallPromptVisible || yeni.InstallPromptVisible);
        yeni.DetachAlici();
        o.Al<UpdateService>().CleanupPendingUpdate();
    }

    [Fact]
    public async Task Ayni_surumde_guncel_denir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.0.0");
        var mesajlar = new List<string>();
        var sonuc = await Servis(s, mesajlar).CheckForUpdateAsync();
        Assert.False(sonuc.IsUpdateAvailable);
        Assert.Contains("Güncel sürüm kullanılıyor (v1.0.0)", mesajlar);
    }

    [Fact]
    public async Task Yanlis_sha256_reddedilir_zip_silinir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => { o.UpdateVersion = "1.2.0"; o.WrongSha = true; });
        var u = Servis(s, new List<string>());
        Assert.False(await u.DownloadUpdateAsync(await u.CheckForUpdateAsync()));
        Assert.False(File.Exists(ZipPath));
        Assert.False(u.HasPendingUpdate());
    }

    [Fact]
    public async Task Periyodik_kontrol_yeni_surumu_kendiliginden_indirir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.3.0");
        var u = Servis(s, new List<string>());
        var hazir = new TaskCompletionSource<string>();
        u.UpdateDownloadedReady += v => hazir.TrySetResult(v);
        u.StartPeriodicCheck();
        Assert.Equal("1.3.0", await hazir.Task.WaitAsync(TimeSpan.FromSeconds(40), TestContext.Current.CancellationToken));
        Assert.True(u.HasPendingUpdate());
    }

    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.10.0", "1.9.0", false)]
    [InlineData("1.2.0+abc123", "1.2.0", false)]
    [InlineData("1.2.0", "1.2.0.0", true)]
    public void Surum_karsilastirma(string yerel, string uzak, bool yeni) =>
        Assert.Equal(yeni, UpdateService.IsNewerVersion(yerel, uzak));

    [Fact]
    public async Task Sha256_buyuk_harf_tire_bosluk_normallesir_bozuk_hash_reddedilir()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.2.0");
        var u = Servis(s, new List<string>());
        var sonuc = await u.CheckForUpdateAsync();
        var hex = sonuc.ExpectedSha256!.ToUpperInvariant();
        sonuc.ExpectedSha256 = string.Join("-", hex.Chunk(8).Select(c => new string(c))) + " ";
        Assert.True(await u.DownloadUpdateAsync(sonuc));

        u.CleanupPendingUpdate();
        sonuc.ExpectedSha256 = hex[..^1] + (hex[^1] == '0' ? '1' : '0');
        Assert.False(await u.DownloadUpdateAsync(sonuc));
        Assert.False(u.HasPendingUpdate());
    }

    [Fact]
    public async Task Indirmeden_sonra_degisen_zip_ve_guvensiz_surum_bayragi_dusurur()
    {
        await using var s = await SunucuFixture.BaslatAsync(o => o.UpdateVersion = "1.2.0");
        var u = Servis(s, new List<string>());
        Assert.True(await u.DownloadUpdateAsync(await u.CheckForUpdateAsync()));
        File.AppendAllText(ZipPath, "x");
        Assert.False(u.ApplyPendingUpdate());
        Assert.False(u.HasPendingUpdate());

        Assert.True(await u.DownloadUpdateAsync(await u.CheckForUpdateAsync()));
        var bayrak = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FlagPath))!;
        bayrak["version"] = "1.2.0\" & touch /tmp/x";
        File.WriteAllText(FlagPath, JsonSerializer.Serialize(bayrak));
        Assert.False(u.ApplyPendingUpdate());
        Assert.False(u.HasPendingUpdate());
    }
}
