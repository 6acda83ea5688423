using Avalonia.Controls;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.Tests;

/// <summary>The test cache and media folder live in the one app-data folder: these tests run alone.</summary>
[CollectionDefinition(nameof(TestSelectTests), DisableParallelization = true)]
public class TestSelectKoleksiyonu;

[Collection(nameof(TestSelectTests))]
public class TestSelectTests
{
    private sealed class KayitNav : INavigationService
    {
        public List<Type> Gidilen { get; } = [];
        public event Action<Control>? Navigated { add { } remove { } }
        public void NavigateTo<TView>() where TView : Control => Gidilen.Add(typeof(TView));
        public void GoBack() => Gidilen.Add(typeof(void));
    }

    private sealed class Sayac(List<string> istekler) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            lock (istekler) istekler.Add(r.RequestUri!.ToString());
            return base.SendAsync(r, ct);
        }
    }

    private readonly KayitNav _nav = new();
    private readonly List<string> _medyaIstekleri = [];

    /// <summary>Services joined as App.axaml.cs joins them; logged in and synced with the seed.</summary>
    private async Task<SenkronOrtami> KurAsync()
    {
        var o = await SenkronOrtami.KurAsync(s =>
        {
            s.AddSingleton<INavigationService>(_nav);
            s.AddSingleton<MediaCacheService>();
            s.AddHttpClient("media").AddHttpMessageHandler(() => new Sayac(_medyaIstekleri));
            s.AddTransient<TestSelectViewModel>();
        });
        await o.Al<SenkronService>().FullPullAsync(await o.GirisAsync());
        return o;
    }

    private static async Task<TestSelectViewModel> AcAsync(SenkronOrtami o)
    {
        var vm = o.Al<TestSelectViewModel>();
        await vm.LoadAsync();
        return vm;
    }

    private static int[] Idler(TestSelectViewModel vm) => vm.Testler.Select(t => t.TestId).ToArray();

    [Fact]
    public async Task SenkronSonrasiListeSuzulurSorularGorulurCozulenIsaretlenir()
    {
        await using var o = await KurAsync();
        await using (var ctx = o.Db())
        {
            ctx.QuestionAnswers.Add(new QuestionAnswer { QuizId = Guid.NewGuid(), TestId = 202, ClassroomId = 11, StudentId = 1101, QuestionId = 2021, Answer = "B" });
            await ctx.SaveChangesAsync();
        }
        var vm = await AcAsync(o);

        Assert.Equal([201, 202, 301, 401], Idler(vm).Order());
        Assert.Equal(4, vm.TestSayisi);
        Assert.Equal(["3-A", "3-B"], vm.Siniflar.Select(s => s.Name));

        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 1);
        Assert.Equal([201, 202], Idler(vm).Order());
        vm.AramaMetni = "TOPLAMA";
        Assert.Equal([201], Idler(vm));
        Assert.Equal(1, vm.TestSayisi);
        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 4);
        Assert.Empty(vm.Testler);
        Assert.True(vm.TestCountVisible);
        vm.SeciliKategori = vm.Kategoriler[0];
        vm.AramaMetni = "";
        Assert.Equal(4, vm.TestSayisi);

        vm.SorulariGosterCommand.Execute(vm.Testler.Single(t => t.TestId == 201));
        Assert.True(vm.SorularGorunur);
        Assert.Equal("Toplama Testi 1", vm.SorularBaslik);
        Assert.Equal([2011, 2012, 2013, 2014], vm.Sorular.Select(s => s.QuestionId));
        Assert.Equal((1, "B", "20 sn", "Görsel"), (vm.Sorular[0].Sira, vm.Sorular[0].Answer, vm.Sorular[0].SureText, vm.Sorular[0].MedyaText));
        Assert.Equal("Ses", vm.Sorular[3].MedyaText);

        vm.SeciliSinifFiltresi = vm.Siniflar.Single(s => s.Id == 11);
        Assert.Equal([202], vm.Testler.Where(t => t.IsSolved).Select(t => t.TestId));
        vm.SeciliSinifFiltresi = vm.Siniflar.Single(s => s.Id == 12);
        Assert.DoesNotContain(vm.Testler, t => t.IsSolved);
    }

    [Fact]
    public async Task UstKategoriAltKategorilerinTestleriniDeKapsar()
    {
        await using var o = await KurAsync();
        await TestCacheDosyasi.YazAsync([new TestsDto { Id = 1, TestName = "Alt", CategoryIds = [2] }, new TestsDto { Id = 2, TestName = "Fen", CategoryIds = [3] }]);
        var vm = await AcAsync(o);

        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 1);

        Assert.Equal([1], Idler(vm));
        Assert.Equal("    Toplama ve Çıkarma", vm.Kategoriler.Single(k => k.Id == 2).DisplayName);
    }

    [Fact]
    public async Task OyunaBaslaTestSecilmedenUyarirVeGecmez()
    {
        await using var o = await KurAsync();
        var vm = await AcAsync(o);

        await vm.BaslatCommand.ExecuteAsync(null);

        Assert.True(vm.BildirimGorunur);
        Assert.Contains("test seçin", vm.BildirimMetni);
        Assert.Empty(_nav.Gidilen);
        Assert.Null(o.Al<AppSession>().SelectedTestId);
    }

    [Fact]
    public async Task OyunaBaslaMedyayiIndirirOturumuDoldururYoklamayaGider()
    {
        await using var o = await KurAsync();
        var session = o.Al<AppSession>();
        session.IsKumandaAtamaModu = true;
        var vm = await AcAsync(o);
        var overlay = false;
        vm.PropertyChanged += (_, e) => overlay |= e.PropertyName == nameof(vm.Hazirlaniyor) && vm.Hazirlaniyor;
        vm.SeciliTest = vm.Testler.Single(t => t.TestId == 301);

        await vm.BaslatCommand.ExecuteAsync(null);

        Assert.True(overlay);
        Assert.False(vm.Hazirlaniyor);
        Assert.Equal([typeof(SelectClassroomView)], _nav.Gidilen);
        Assert.Equal((301, "Canlılar ve Yaşam", 3, PostYoklamaFlow.StartTest, false),
            (session.SelectedTestId, session.SelectedTestName, session.SelectedCategoryId, session.PostYoklamaFlow, session.IsKumandaAtamaModu));
        Assert.Equal([3011, 3012, 3013], session.SelectedTestQuestions.Select(q => q.Id));
        Assert.NotEqual(Guid.Empty, session.CurrentQuizId);
        Assert.Equal(MediaCacheService.GetCacheDirectory(), Path.GetDirectoryName(session.SelectedTestVideoPath));
        Assert.Equal(24497, new FileInfo(session.SelectedTestVideoPath!).Length);

        // The question media are in the cache: asking again downloads nothing.
        _medyaIstekleri.Clear();
        var media = o.Al<MediaCacheService>();
        foreach (var q in session.SelectedTestQuestions.Where(q => q.ImageUrl != null || q.SoundUrl != null))
            Assert.True(File.Exists(await media.GetLocalPathAsync(q.ImageUrl ?? q.SoundUrl)));
        Assert.Empty(_medyaIstekleri);
    }

    [Fact]
    public async Task MedyaBirKezIndirilirBasarisizlikNullDoner()
    {
        await using var o = await KurAsync();
        var media = o.Al<MediaCacheService>();
        var url = $"{o.Sunucu.BaseUrl}media/ses.wav?n={Guid.NewGuid():N}";

        var yollar = await Task.WhenAll(media.GetLocalPathAsync(url), media.GetLocalPathAsync(url));
        var tekrar = await media.GetLocalPathAsync(url);

        Assert.Single(_medyaIstekleri);
        Assert.Equal(yollar[0], yollar[1]);
        Assert.Equal(yollar[0], tekrar);
        Assert.EndsWith(".wav", tekrar);
        Assert.Null(await media.GetLocalPathAsync(o.Sunucu.BaseUrl + "media/yok.png"));
        Assert.Null(await media.GetLocalPathAsync(""));
    }

    [Fact]
    public async Task YenileSunucuKapaliykenBildirirListeyiKorurAcikkenOnbellegeYazar()
    {
        await using var o = await KurAsync();
        var kapali = new QuestionApi(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
        var vm = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<TestSelectViewModel>(o.Sp, (IQuestionApi)kapali);
        await vm.LoadAsync();

        await vm.YenileCommand.ExecuteAsync(null);

        Assert.True(vm.BildirimGorunur);
        Assert.Contains("alınamadı", vm.BildirimMetni);
        Assert.Equal(4, vm.TestSayisi);
        Assert.Equal(4, (await TestCacheDosyasi.OkuAsync()).Count);

        await TestCacheDosyasi.YazAsync([]);
        var canli = await AcAsync(o);
        Assert.Equal(0, canli.TestSayisi);
        await canli.YenileCommand.ExecuteAsync(null);
        Assert.Equal([201, 202, 301, 401], Idler(canli).Order());
        Assert.Equal(4, (await TestCacheDosyasi.OkuAsync()).Count);
    }
}
