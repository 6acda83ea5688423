/*
 * These tests drive the Settings and Home screens of the running program against the test server.
 * They cover a failed login, a login refused for an expired licence that still keeps its session,
 * logout after a warning about unsent answers, and a token the server no longer accepts.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

/// <summary>Login, logout and the session's end, on the Settings screen of the running program.</summary>
public class AuthTests
{
    [AvaloniaFact]
    public async Task GirisHatalariSunucununMesajiLisansReddiOturumuSaklar()
    {
        var view = await TestUygulamasi.AcAsync();
        var vm = (SettingsViewModel)view.DataContext!;
        var w = TestUygulamasi.Pencere;
        var sifre = view.FindControl<TextBox>("SifreBox")!;
        // Enter is pressed with focus in the password box, so the login runs through the keyboard
        // path rather than the button.
        void Enter()
        {
            sifre.Focus();
            w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }

        // Both fields are still empty here, so the check for required fields answers before any
        // server call.
        Enter();
        Assert.Equal("Kurum kodu ve şifre gerekli.", vm.LoginError);
        Assert.True(TestUygulamasi.Gorunur(vm.LoginError));

        // The phone number goes into the first TextBox in the visual tree, which is found by
        // position rather than by name.
        view.GetVisualDescendants().OfType<TextBox>().First().Focus();
        w.KeyTextInput(SunucuFixture.Telefon);
        sifre.Focus();
        w.KeyTextInput("yanlis");
        Enter();
        await TestUygulamasi.BekleAsync(() => vm.LoginError == "Telefon numarası veya şifre hatalı.");
        Assert.False(vm.IsLogged);

        // The correct password is set on the view model rather than typed, so it replaces the
        // "yanlis" text entered above.
        vm.Sifre = SunucuFixture.Sifre;
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Giriş Yap"));
        await TestUygulamasi.BekleAsync(() => vm.LoginError.StartsWith("Lisans süresi dolmuş"));
        // Refused for the licence: the login form stays and "Ana Sayfa" is not offered yet.
        Assert.False(TestUygulamasi.Dugme("Ana Sayfa").IsEffectivelyEnabled);
        Assert.True(TestUygulamasi.Gorunur(vm.LoginError));
        // The token in the single Settings row matches the provider's token, so the session was
        // saved to the database although the licence was refused.
        await using (var ctx = TestUygulamasi.Db())
            Assert.Equal(TestUygulamasi.Al<ITokenProvider>().GetToken(), (await ctx.Settings.SingleAsync()).Token);
        Assert.NotNull(TestUygulamasi.Al<ITokenProvider>().GetToken());

        // The session is stored: Settings shows it when it loads again, with the licence pill, and opens Home.
        var (_, yeni) = TestUygulamasi.Git<SettingsView, SettingsViewModel>();
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Gorunur("Lisans bitişi: 30.06.2025 — SÜRESİ DOLDU"));
        Assert.Equal(("Ayşe Yılmaz", "ELR-0007"), (yeni.OturumAdSoyad, yeni.OturumOkulKodu));
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Ana Sayfa"));
        Assert.IsType<HomeView>(TestUygulamasi.Ekran);
    }

    [AvaloniaFact]
    public async Task CikisBekleyenCevaplariSayarVeOturumuKapatir()
    {
        await TestUygulamasi.AcAsync();
        await TestUygulamasi.GirisAsync();
        var vm = (SettingsViewModel)((SettingsView)TestUygulamasi.Ekran!).DataContext!;
        // Three answers are stored and one of them is already transferred, so the warning should
        // count only the other two.
        await using (var ctx = TestUygulamasi.Db())
        {
            ctx.QuestionAnswers.AddRange(new QuestionAnswer { StudentId = 1 }, new QuestionAnswer { StudentId = 2 }, new QuestionAnswer { StudentId = 3, IsTransferred = true });
            await ctx.SaveChangesAsync();
        }

        // The first command only opens the confirmation; the session stays open until the
        // confirming command runs below.
        await vm.CikisYapCommand.ExecuteAsync(null);
        Assert.True(vm.CikisOnayVisible);
        Assert.StartsWith("Sunucuya henüz gönderilmemiş 2 cevap var.", vm.CikisUyari);

        vm.CikisOnayEvetCommand.Execute(null);
        Assert.False(vm.IsLogged);
        Assert.Null(TestUygulamasi.Al<ITokenProvider>().GetToken());
    }

    [AvaloniaFact]
    public async Task SunucuTokeniReddedinceAyarlarAcilirOturumunSonaErdigiSoylenir()
    {
        await TestUygulamasi.AcAsync();
        await TestUygulamasi.GirisAsync();
        TestUygulamasi.Git<HomeView, HomeViewModel>();
        // After the restart the stored token is no longer known to the server, so the next sync is
        // rejected.
        await TestUygulamasi.Sunucu.YenidenBaslatAsync();   // the server forgets its tokens

        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Verileri Eşitle"));

        // The rejection moves the program to Settings on its own, so the test waits for that
        // screen before it reads the view model.
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SettingsView);
        var vm = (SettingsViewModel)((SettingsView)TestUygulamasi.Ekran!).DataContext!;
        await TestUygulamasi.BekleAsync(() => vm.StatusMessage == "Oturumunuz sona erdi. Lütfen tekrar giriş yapın.");
        Assert.False(vm.OturumAcik);
    }
}
