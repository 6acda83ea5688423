/*
 * Drives the test selection screen of the running App after a login and full sync against the test
 * server, checking category and search filtering, the question preview, solved marks per
 * classroom, the start-game path into classroom selection, the media cache and refreshing with the
 * server down and up. AcAsync is the shared entry: it logs in and syncs, runs an optional hook
 * that can seed the database or rewrite the test cache file, then waits until the five categories
 * and the expected test count are loaded. IstekSayaci counts outgoing HttpClient requests for one
 * exact address through DiagnosticListener, so the media test can prove concurrent and repeated
 * lookups make a single request.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.Tests;

/// <summary>The test selection screen ("SORU ÇÖZ") of the running program and its media cache.</summary>
public class TestSelectTests
{
    /// <summary>Logged in and synced, Home's "SORU ÇÖZ"; waits for the list read from the test cache.</summary>
    /// <param name="senkrondanSonra">Runs between the sync and opening the screen.</param>
    internal static async Task<TestSelectViewModel> AcAsync(int testSayisi = 4, Func<Task>? senkrondanSonra = null)
    {
        // Login and full pull come first; the hook runs after them so that what it writes is in
        // place before the screen reads the database and cache.
        await TestUygulamasi.GirisVeSenkronAsync();
        if (senkrondanSonra is not null) await senkrondanSonra();
        TestUygulamasi.Git<HomeView, HomeViewModel>();
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("SORU ÇÖZ"));
        var vm = (TestSelectViewModel)((TestSelectView)TestUygulamasi.Ekran!).DataContext!;
        // Both counts are awaited because categories and the test list load separately; the
        // default of 4 is the number of synced tests.
        await TestUygulamasi.BekleAsync(() => vm.Kategoriler.Count == 5 && vm.TestSayisi == testSayisi);
        return vm;
    }

    /// <summary>
    /// Ids in display order; callers apply Order() wherever the order is not under test.
    /// </summary>
    private static int[] Idler(TestSelectViewModel vm) => vm.Testler.Select(t => t.TestId).ToArray();

    /// <summary>Counts the program's HTTP requests for one address, as .NET's HttpClient reports them.</summary>
    private sealed class IstekSayaci(string adres) : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        /// <summary>
        /// Holds the AllListeners subscription and each handler-listener subscription so Dispose
        /// can undo both.
        /// </summary>
        private readonly List<IDisposable> _abonelikler = [];
        public int Sayi;

        public IstekSayaci Baslat()
        {
            // AllListeners reports already existing listeners and later ones through
            // OnNext(DiagnosticListener).
            _abonelikler.Add(DiagnosticListener.AllListeners.Subscribe(this));
            return this;
        }

        public void OnNext(DiagnosticListener dinleyici)
        {
            // Only HttpClient's handler listener is joined; the lock guards the list because
            // listeners can be reported from other threads while Dispose runs.
            if (dinleyici.Name == "HttpHandlerDiagnosticListener") lock (_abonelikler) _abonelikler.Add(dinleyici.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> olay)
        {
            // The Start payload's Request property is read by reflection; the full URI, query
            // included, must match, so the test's unique query value keeps other requests out.
            if (olay.Key == "System.Net.Http.HttpRequestOut.Start"
                && olay.Value?.GetType().GetProperty("Request")?.GetValue(olay.Value) is HttpRequestMessage { RequestUri: { } uri }
                && uri.ToString() == adres)
                Interlocked.Increment(ref Sayi);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void Dispose() { lock (_abonelikler) _abonelikler.ForEach(a => a.Dispose()); }
    }

    [AvaloniaFact]
    public async Task SenkronSonrasiListeSuzulurSorularGorulurCozulenIsaretlenir()
    {
        // An answer for test 202 in classroom 11 is added after the sync, so that test counts as
        // solved for that classroom only.
        var vm = await AcAsync(senkrondanSonra: async () =>
        {
            await using var ctx = TestUygulamasi.Db();
            ctx.QuestionAnswers.Add(new QuestionAnswer { QuizId = Guid.NewGuid(), TestId = 202, ClassroomId = 11, StudentId = 1101, QuestionId = 2021, Answer = "B" });
            await ctx.SaveChangesAsync();
        });

        Assert.Equal([201, 202, 301, 401], Idler(vm).Order());
        Assert.Equal(["3-A", "3-B"], vm.Siniflar.Select(s => s.Name));

        // Category 1 leaves tests 201 and 202; the upper-case search "TOPLAMA" then keeps 201,
        // whose name is "Toplama Testi 1", so matching ignores case.
        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 1);
        Assert.Equal([201, 202], Idler(vm).Order());
        vm.AramaMetni = "TOPLAMA";
        Assert.Equal([201], Idler(vm));
        Assert.Equal(1, vm.TestSayisi);
        // Category 4 has no tests, yet the count stays visible.
        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 4);
        Assert.Empty(vm.Testler);
        Assert.True(vm.TestCountVisible);
        // Kategoriler[0] with an empty search brings back all 4 tests.
        vm.SeciliKategori = vm.Kategoriler[0];
        vm.AramaMetni = "";
        Assert.Equal(4, vm.TestSayisi);

        // Test 201's preview lists its four questions in order; the first carries Sira 1, answer
        // B, "20 sn" and "Görsel", and the fourth "Ses".
        vm.SorulariGosterCommand.Execute(vm.Testler.Single(t => t.TestId == 201));
        Assert.True(vm.SorularGorunur);
        Assert.Equal("Toplama Testi 1", vm.SorularBaslik);
        Assert.Equal([2011, 2012, 2013, 2014], vm.Sorular.Select(s => s.QuestionId));
        Assert.Equal((1, "B", "20 sn", "Görsel"), (vm.Sorular[0].Sira, vm.Sorular[0].Answer, vm.Sorular[0].SureText, vm.Sorular[0].MedyaText));
        Assert.Equal("Ses", vm.Sorular[3].MedyaText);

        // The classroom filter moves the solved mark: 202 is solved for classroom 11 and nothing
        // for classroom 12.
        vm.SeciliSinifFiltresi = vm.Siniflar.Single(s => s.Id == 11);
        Assert.Equal([202], vm.Testler.Where(t => t.IsSolved).Select(t => t.TestId));
        vm.SeciliSinifFiltresi = vm.Siniflar.Single(s => s.Id == 12);
        Assert.DoesNotContain(vm.Testler, t => t.IsSolved);
    }

    [AvaloniaFact]
    public async Task UstKategoriAltKategorilerinTestleriniDeKapsar()
    {
        // The hook replaces the cache with two tests: test 1 in category 2 and test 2 in category
        // 3.
        var vm = await AcAsync(2, () => TestCacheDosyasi.YazAsync(
            [new TestsDto { Id = 1, TestName = "Alt", CategoryIds = [2] }, new TestsDto { Id = 2, TestName = "Fen", CategoryIds = [3] }]));

        vm.SeciliKategori = vm.Kategoriler.Single(k => k.Id == 1);

        // Choosing category 1 shows test 1 from its child category 2 but not test 2, so a parent
        // category covers its children's tests.
        Assert.Equal([1], Idler(vm));
        // A child category's DisplayName is indented by four spaces.
        Assert.Equal("    Toplama ve Çıkarma", vm.Kategoriler.Single(k => k.Id == 2).DisplayName);
    }

    [AvaloniaFact]
    public async Task OyunaBaslaTestSecilmedenUyarirVeGecmez()
    {
        var vm = await AcAsync();

        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Oyuna Başla"));

        // With no test chosen, the click raises a notification, the screen stays and the session's
        // SelectedTestId stays null.
        await TestUygulamasi.BekleAsync(() => vm.BildirimGorunur);
        Assert.Contains("test seçin", vm.BildirimMetni);
        Assert.IsType<TestSelectView>(TestUygulamasi.Ekran);
        Assert.Null(TestUygulamasi.Al<AppSession>().SelectedTestId);
    }

    [AvaloniaFact]
    public async Task OyunaBaslaMedyayiIndirirOturumuDoldururYoklamayaGider()
    {
        var vm = await AcAsync();
        var session = TestUygulamasi.Al<AppSession>();
        // Set true beforehand so the assertion below shows starting a game resets it to false.
        session.IsKumandaAtamaModu = true;
        var overlay = false;
        // Hazirlaniyor is only true while preparing, so PropertyChanged records that it was ever
        // set rather than its value at the end.
        vm.PropertyChanged += (_, e) => overlay |= e.PropertyName == nameof(vm.Hazirlaniyor) && vm.Hazirlaniyor;
        vm.SeciliTest = vm.Testler.Single(t => t.TestId == 301);

        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Oyuna Başla"));

        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SelectClassroomView);
        Assert.True(overlay);
        Assert.False(vm.Hazirlaniyor);
        // The session holds test 301 with its name, category 3, the StartTest flow and the
        // remote-assignment mode off.
        Assert.Equal((301, "Canlılar ve Yaşam", 3, PostYoklamaFlow.StartTest, false),
            (session.SelectedTestId, session.SelectedTestName, session.SelectedCategoryId, session.PostYoklamaFlow, session.IsKumandaAtamaModu));
        Assert.Equal([3011, 3012, 3013], session.SelectedTestQuestions.Select(q => q.Id));
        Assert.NotEqual(Guid.Empty, session.CurrentQuizId);
        // The video lands in the media cache folder and its length matches the server's 24497-byte
        // file.
        Assert.Equal(MediaCacheService.GetCacheDirectory(), Path.GetDirectoryName(session.SelectedTestVideoPath));
        Assert.Equal(24497, new FileInfo(session.SelectedTestVideoPath!).Length);
    }

    [AvaloniaFact]
    public async Task MedyaBirKezIndirilirBasarisizlikNullDoner()
    {
        await TestUygulamasi.AcAsync();
        var media = TestUygulamasi.Al<MediaCacheService>();
        // A fresh query value keeps this URL out of any earlier cache entry and lets the counter
        // match only these calls.
        var url = $"{TestUygulamasi.Sunucu.BaseUrl}media/ses.wav?n={Guid.NewGuid():N}";
        using var sayac = new IstekSayaci(url).Baslat();

        // Two concurrent lookups plus a later one all give the same path with one request, so
        // in-flight downloads are shared and finished ones reused.
        var yollar = await Task.WhenAll(media.GetLocalPathAsync(url), media.GetLocalPathAsync(url));
        var tekrar = await media.GetLocalPathAsync(url);

        Assert.Equal(1, sayac.Sayi);
        Assert.Equal(yollar[0], yollar[1]);
        Assert.Equal(yollar[0], tekrar);
        // The local file keeps the URL path's extension.
        Assert.EndsWith(".wav", tekrar);
        // A file the server lacks and an empty URL both give null.
        Assert.Null(await media.GetLocalPathAsync(TestUygulamasi.Sunucu.BaseUrl + "media/yok.png"));
        Assert.Null(await media.GetLocalPathAsync(""));
    }

    [AvaloniaFact]
    public async Task YenileSunucuKapaliykenBildirirListeyiKorurAcikkenOnbellegeYazar()
    {
        var vm = await AcAsync();
        await TestUygulamasi.Sunucu.DisposeAsync();

        // With the server stopped the refresh reports failure, yet the screen keeps its 4 tests
        // and the cache file still holds 4.
        await vm.YenileCommand.ExecuteAsync(null);

        Assert.True(vm.BildirimGorunur);
        Assert.Contains("alınamadı", vm.BildirimMetni);
        Assert.Equal(4, vm.TestSayisi);
        Assert.Equal(4, (await TestCacheDosyasi.OkuAsync()).Count);

        await TestUygulamasi.Sunucu.YenidenBaslatAsync();
        // The restarted server has lost its tokens, so the App logs in again.
        await TestUygulamasi.GirisAsync();   // the new server knows no token
        // An empty cache makes the new screen start at 0, so the refreshed list can only have come
        // from the server.
        await TestCacheDosyasi.YazAsync([]);
        var (_, canli) = TestUygulamasi.Git<TestSelectView, TestSelectViewModel>();
        await TestUygulamasi.BekleAsync(() => canli.Kategoriler.Count == 5);
        Assert.Equal(0, canli.TestSayisi);
        await canli.YenileCommand.ExecuteAsync(null);
        Assert.Equal([201, 202, 301, 401], Idler(canli).Order());
        Assert.Equal(4, (await TestCacheDosyasi.OkuAsync()).Count);
    }
}
