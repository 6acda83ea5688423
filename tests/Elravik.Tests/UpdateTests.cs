/*
 * Checks UpdateService in the running App against the test server's manifest and package: a manual
 * check from Settings that downloads and makes Home offer installing, the periodic check doing the
 * same on its own, the up-to-date reply, SHA-256 mismatch and normalisation, and
 * ApplyPendingUpdate refusing a zip changed after download or a flag with an altered version. The
 * server is restarted on its same port with changed SunucuSecenekleri, so the manifest address the
 * App got at start stays valid. FlagPath and ZipPath are the files a download leaves in the app
 * data folder; several tests end with CleanupPendingUpdate to remove them.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using ElravikServer;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data;

namespace Elravik.Tests;

/// <summary>The running program's updates against the stand-in server's manifest and zip.</summary>
public class UpdateTests
{
    private static readonly string FlagPath = Path.Combine(DbPaths.GetAppDataDirectory(), "update.pending");
    private static readonly string ZipPath = Path.Combine(DbPaths.GetAppDataDirectory(), "pending_update", "update.zip");

    /// <summary>The stand-in offers another package; Settings' "Güncelleme Kontrol Et" is clicked.</summary>
    private static async Task<SettingsViewModel> DenetleAsync(Action<SunucuSecenekleri> ayar)
    {
        var view = await TestUygulamasi.AcAsync();
        // Restarted after the App is up; the port stays the same, so only the offered package
        // changes.
        await TestUygulamasi.Sunucu.YenidenBaslatAsync(ayar);
        var vm = (SettingsViewModel)view.DataContext!;
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Güncelleme Kontrol Et"));
        // Waits until the check ends and the status is neither empty nor the in-progress text.
        await TestUygulamasi.BekleAsync(() => !vm.IsCheckingUpdate && vm.UpdateStatus is not ("" or "Güncelleme kontrol ediliyor..."));
        return vm;
    }

    [AvaloniaFact]
    public async Task Ayarlar_denetle_indirir_Ana_sayfa_sorar_Sonra_bu_surum_icin_gizler()
    {
        var ayar = await DenetleAsync(o => o.UpdateVersion = "1.2.0");
        Assert.Equal("İndirildi! Uygulama yeniden başlatılınca güncellenecek.", ayar.UpdateStatus);

        var (_, home) = TestUygulamasi.Git<HomeView, HomeViewModel>();
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Gorunur("Yeni sürüm v1.2.0 indirildi. Yüklensin mi?"));
        // After "Sonra", leaving Home and returning builds a new view model that still hides the
        // prompt, so the dismissal is remembered for this version.
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Sonra"));
        Assert.False(home.InstallPromptVisible);

        TestUygulamasi.Git<SettingsView, SettingsViewModel>();
        var (_, yeni) = TestUygulamasi.Git<HomeView, HomeViewModel>();
        Assert.False(yeni.InstallPromptVisible);
        TestUygulamasi.Al<UpdateService>().CleanupPendingUpdate();
    }

    [AvaloniaFact]
    public async Task Periyodik_kontrol_kendiliginden_indirir_Ana_sayfa_sorar()
    {
        await TestUygulamasi.AcAsync();
        await TestUygulamasi.Sunucu.YenidenBaslatAsync(o => o.UpdateVersion = "1.3.0");
        var (_, home) = TestUygulamasi.Git<HomeView, HomeViewModel>();

        // The program's first periodic check runs 10 s after start.
        await TestUygulamasi.BekleAsync(() => home.InstallPromptVisible, 40);

        Assert.Equal("Yeni sürüm v1.3.0 indirildi. Yüklensin mi?", home.InstallPromptText);
        Assert.True(TestUygulamasi.Al<UpdateService>().HasPendingUpdate());
        TestUygulamasi.Al<UpdateService>().CleanupPendingUpdate();
    }

    [AvaloniaFact]
    public async Task Ayni_surumde_guncel_denir()
    {
        // The offered version equals the local one, so nothing is downloaded.
        var ayar = await DenetleAsync(o => o.UpdateVersion = "1.0.0");
        Assert.Equal("Güncel sürüm kullanılıyor (1.0.0)", ayar.UpdateStatus);
    }

    [AvaloniaFact]
    public async Task Yanlis_sha256_reddedilir_zip_silinir()
    {
        // With a wrong hash the download fails, the zip is removed and no update is pending.
        var ayar = await DenetleAsync(o => { o.UpdateVersion = "1.2.0"; o.WrongSha = true; });
        Assert.Equal("İndirme başarısız.", ayar.UpdateStatus);
        Assert.False(File.Exists(ZipPath));
        Assert.False(TestUygulamasi.Al<UpdateService>().HasPendingUpdate());
    }

    /// <summary>
    /// 1.10.0 beats 1.9.0 as numbers, not text; build metadata after "+" is ignored, so
    /// 1.2.0+abc123 against 1.2.0 is not newer.
    /// </summary>
    [Theory]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.10.0", "1.9.0", false)]
    [InlineData("1.2.0+abc123", "1.2.0", false)]
    public void Surum_karsilastirma(string yerel, string uzak, bool yeni) =>
        Assert.Equal(yeni, UpdateService.IsNewerVersion(yerel, uzak));

    [AvaloniaFact]
    public async Task Sha256_buyuk_harf_tire_bosluk_normallesir()
    {
        await TestUygulamasi.Sunucu.YenidenBaslatAsync(o => o.UpdateVersion = "1.2.0");
        var u = TestUygulamasi.Al<UpdateService>();
        var sonuc = await u.CheckForUpdateAsync();
        var hex = sonuc.ExpectedSha256!.ToUpperInvariant();
        // The hash is upper-cased, split into 8-character groups joined by hyphens and given a
        // trailing space; the download still passes.
        sonuc.ExpectedSha256 = string.Join("-", hex.Chunk(8).Select(c => new string(c))) + " ";
        Assert.True(await u.DownloadUpdateAsync(sonuc));
        u.CleanupPendingUpdate();
    }

    [AvaloniaFact]
    public async Task Indirmeden_sonra_degisen_zip_ve_guvensiz_surum_bayragi_dusurur()
    {
        await TestUygulamasi.Sunucu.YenidenBaslatAsync(o => o.UpdateVersion = "1.2.0");
        var u = TestUygulamasi.Al<UpdateService>();
        Assert.True(await u.DownloadUpdateAsync(await u.CheckForUpdateAsync()));
        // Appending one byte after download makes ApplyPendingUpdate refuse and clear the pending
        // flag.
        File.AppendAllText(ZipPath, "x");
        Assert.False(u.ApplyPendingUpdate());
        Assert.False(u.HasPendingUpdate());

        Assert.True(await u.DownloadUpdateAsync(await u.CheckForUpdateAsync()));
        var bayrak = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FlagPath))!;
        // A version carrying a quote and shell text also makes ApplyPendingUpdate refuse and clear
        // the flag.
        bayrak["version"] = "1.2.0\" & touch /tmp/x";
        File.WriteAllText(FlagPath, JsonSerializer.Serialize(bayrak));
        Assert.False(u.ApplyPendingUpdate());
        Assert.False(u.HasPendingUpdate());
    }
}
