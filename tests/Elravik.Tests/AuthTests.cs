using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.Tests;

public class AuthTests
{
    /// <summary>Records where the screens ask to go.</summary>
    private sealed class Gidilen : INavigationService
    {
        public List<Type> Ekranlar { get; } = new();
        public void NavigateTo<TView>() where TView : Control => Ekranlar.Add(typeof(TView));
        public void GoBack() { }
        public event Action<Control>? Navigated { add { } remove { } }
    }

    private static Task<SenkronOrtami> KurAsync() => SenkronOrtami.KurAsync(s =>
    {
        s.AddSingleton<INavigationService, Gidilen>();
        s.AddTransient<SettingsViewModel>();
    });

    [Fact]
    public async Task GirisHatalariSunucununMesajiVeLisansKontrolu()
    {
        await using var o = await KurAsync();
        var vm = o.Al<SettingsViewModel>();

        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Kurum kodu ve şifre gerekli.", vm.LoginError);

        vm.KurumKodu = SunucuFixture.Telefon;
        vm.Sifre = "yanlis";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Telefon numarası veya şifre hatalı.", vm.LoginError);
        Assert.False(vm.IsLogged);

        vm.Sifre = SunucuFixture.Sifre;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.StartsWith("Lisans süresi dolmuş", vm.LoginError);
        Assert.True(vm.OturumAcik);
        Assert.Equal(("Ayşe Yılmaz", "ELR-0007"), (vm.OturumAdSoyad, vm.OturumOkulKodu));
        await using (var ctx = o.Db())
            Assert.Equal(o.Al<ITokenProvider>().GetToken(), (await ctx.Settings.SingleAsync()).Token);
        Assert.NotNull(o.Al<ITokenProvider>().GetToken());
    }

    [Fact]
    public async Task CikisBekleyenCevaplariSayarVeOturumuKapatir()
    {
        await using var o = await KurAsync();
        var vm = o.Al<SettingsViewModel>();
        vm.KurumKodu = SunucuFixture.Telefon;
        vm.Sifre = SunucuFixture.Sifre;
        await vm.LoginCommand.ExecuteAsync(null);
        await using (var ctx = o.Db())
        {
            ctx.QuestionAnswers.AddRange(new QuestionAnswer { StudentId = 1 }, new QuestionAnswer { StudentId = 2 }, new QuestionAnswer { StudentId = 3, IsTransferred = true });
            await ctx.SaveChangesAsync();
        }

        await vm.CikisYapCommand.ExecuteAsync(null);
        Assert.True(vm.CikisOnayVisible);
        Assert.StartsWith("Sunucuya henüz gönderilmemiş 2 cevap var.", vm.CikisUyari);

        vm.CikisOnayEvetCommand.Execute(null);
        Assert.False(vm.IsLogged);
        Assert.Null(o.Al<ITokenProvider>().GetToken());
    }

    [Fact]
    public async Task Yanit401TokenInvalidatedYukseltirVeAyarlarUyarir()
    {
        await using var o = await KurAsync();
        var okul = await o.GirisAsync();
        var sayac = 0;
        void Say() => Interlocked.Increment(ref sayac);
        AuthHandler.TokenInvalidated += Say;
        try
        {
            Assert.True((await o.Al<ISchoolApi>().GetClassroomsAsync(okul)).Success); // Bearer token sent
            Assert.Equal(0, sayac);
            o.Al<ITokenProvider>().SetToken("sunucunun-tanimadigi", DateTime.Now.AddHours(1));
            Assert.False((await o.Al<ISchoolApi>().GetClassroomsAsync(okul)).Success);
            Assert.Equal(1, sayac);
        }
        finally { AuthHandler.TokenInvalidated -= Say; }

        // App.axaml.cs sets the flag and opens Settings, which then tells the user.
        var sess = o.Al<AppSession>();
        sess.CurrentSetting = new Setting { Token = "x" };
        sess.OturumDusmesiBildirildi = true;
        var vm = o.Al<SettingsViewModel>();
        vm.LoadPorts();
        Assert.Equal("Oturumunuz sona erdi. Lütfen tekrar giriş yapın.", vm.StatusMessage);
        Assert.False(vm.OturumAcik);
    }

    [AvaloniaFact]
    public async Task AyarlarEkraniAlanlariViewModeleBaglarEnterGirisYapar()
    {
        await using var o = await KurAsync();
        var vm = o.Al<SettingsViewModel>();
        var view = new SettingsView(vm);
        new Window { Content = view }.Show();

        var sifre = view.FindControl<TextBox>("SifreBox")!;
        sifre.Text = "gizli";
        Assert.Equal("gizli", vm.Sifre);
        sifre.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("Kurum kodu ve şifre gerekli.", vm.LoginError);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.LoginError && t.IsEffectivelyVisible);
    }
}
