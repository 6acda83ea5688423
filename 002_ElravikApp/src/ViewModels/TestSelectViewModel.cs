/*
 * Lists the tests a class can take, filters them, and prepares a chosen test to start. LoadAsync
 * reads three things from the local database: classrooms with their student counts, categories,
 * and the (classroom, test) pairs that already have answers. TestleriOkuAsync then rebuilds the
 * in-memory test list from the cached test file and refilters it. Filter and search changes work
 * only on that in-memory list and never touch the database. Yenile pulls every category's tests
 * from the API, rewrites the cache and reloads through the same path. Baslat downloads the
 * selected test's media within a time limit, stores the test, questions and video path in
 * AppSession, and then navigates, even if some downloads failed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.Views;
using Elravik.Data.Context;
using Elravik.Shared.Dtos;

namespace Elravik.App.ViewModels;

/// <summary>
/// "Soru Çöz" ekranı: testler yerel önbellekten (TestCacheDosyasi) listelenir, sınıf/kategori/arama
/// ile süzülür; başlatılan testin medyası önceden indirilip yoklama ekranına geçilir.
/// </summary>
public partial class TestSelectViewModel : ViewModelBase
{
    /// <summary>Medya hazırlığının üst sınırı; aşılırsa eksik medya soru ekranında yeniden denenir.</summary>
    public const int HazirlanmaSiniriSn = 60;

    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly IQuestionApi _api;
    private readonly MediaCacheService _media;
    private readonly AppSession _session;
    private readonly INavigationService _nav;
    private readonly ILogger<TestSelectViewModel> _logger;

    /// <summary>
    /// Raw DTOs from the last cache read. SorulariGoster and Baslat look up questions and media
    /// URLs here by TestId, since the list items do not carry them.
    /// </summary>
    private List<TestsDto> _testDtolari = [];
    /// <summary>
    /// Unfiltered list items built from _testDtolari. Testler is filled only from these same
    /// instances, so IsSolved flags set here show in the visible list without rebuilding it.
    /// </summary>
    private readonly List<TestListItem> _tumTestler = [];
    /// <summary>Yerelde cevabı olan (sınıf, test) çiftleri.</summary>
    private HashSet<(int ClassroomId, int TestId)> _cozulenler = [];
    /// <summary>
    /// Each BildirAsync call increments this. A notice hides the banner only if no newer notice was
    /// shown after it.
    /// </summary>
    private int _bildirimSirasi;

    public ObservableCollection<ClassroomItem> Siniflar { get; } = [];
    public ObservableCollection<CategoryNode> Kategoriler { get; } = [];
    public ObservableCollection<TestListItem> Testler { get; } = [];
    public ObservableCollection<QuestionRow> Sorular { get; } = [];

    /// <summary>
    /// Changing the classroom only re-marks IsSolved; it does not refilter the list.
    /// </summary>
    [ObservableProperty] private ClassroomItem? _seciliSinifFiltresi;
    [ObservableProperty] private CategoryNode? _seciliKategori;
    [ObservableProperty] private string _aramaMetni = string.Empty;
    [ObservableProperty] private TestListItem? _seciliTest;
    [ObservableProperty] private int _testSayisi;

    [ObservableProperty] private string _ad = "Test seçilmedi";
    [ObservableProperty] private string _aciklama = "Başlatmak için listeden bir test seçin";
    [ObservableProperty] private bool _testCountVisible;
    [ObservableProperty] private string _testCountText = string.Empty;

    [ObservableProperty] private bool _sorularGorunur;
    [ObservableProperty] private string _sorularBaslik = string.Empty;
    [ObservableProperty] private string _sorularAltBaslik = string.Empty;

    [ObservableProperty] private bool _bildirimGorunur;
    [ObservableProperty] private string _bildirimMetni = string.Empty;

    /// <summary>
    /// While true, Baslat returns at once, so repeated clicks do not start parallel downloads.
    /// </summary>
    [ObservableProperty] private bool _hazirlaniyor;
    [ObservableProperty] private string _mesaj = string.Empty;
    [ObservableProperty] private double _hazirlanmaMaksSn = HazirlanmaSiniriSn;
    [ObservableProperty] private double _hazirlanmaGecenSn;
    [ObservableProperty] private bool _hazirlanmaLimitiVar = true;
    [ObservableProperty] private string _hazirlanmaSayaci = string.Empty;

    public TestSelectViewModel(IDbContextFactory<ElravikDbContext> factory, IQuestionApi api, MediaCacheService media,
        AppSession session, INavigationService nav, ILogger<TestSelectViewModel> logger)
    {
        _factory = factory;
        _api = api;
        _media = media;
        _session = session;
        _nav = nav;
        _logger = logger;
    }

    /// <summary>Ekran gösterilince: sınıflar, kategoriler ve çözülmüş testler yerel DB'den, testler önbellekten.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // A short-lived context for each load. AsNoTracking is used because the rows are only
            // copied into view items.
            await using var ctx = await _factory.CreateDbContextAsync();
            // The student count is computed in the same query for each classroom. A null name
            // becomes an empty string.
            var siniflar = await ctx.Classrooms.AsNoTracking().OrderBy(c => c.Name)
                .Select(c => new ClassroomItem { Id = c.Id, Name = c.Name ?? "", StudentCount = ctx.Students.Count(s => s.ClassroomId == c.Id) })
                .ToListAsync();
            var kategoriler = await ctx.Categories.AsNoTracking().ToListAsync();
            // Distinct (classroom, test) pairs with at least one stored answer.
            // CozulenleriIsaretle checks them only against the selected classroom.
            _cozulenler = (await ctx.QuestionAnswers.AsNoTracking().Select(a => new { a.ClassroomId, a.TestId }).Distinct().ToListAsync())
                .Select(a => (a.ClassroomId, a.TestId)).ToHashSet();

            Siniflar.Clear();
            foreach (var s in siniflar) Siniflar.Add(s);

            // Ağaç düz listeye açılır; alt kategoriler girintili gösterilir. İlk satır "tümü".
            Kategoriler.Clear();
            // Id is left unset on this row. Filtrele and Baslat treat only Id > 0 as a real
            // category, so this row filters nothing.
            Kategoriler.Add(new CategoryNode { Name = "Tüm Kategoriler", DisplayName = "Tüm Kategoriler" });
            // Lets a category whose parent id is not among the loaded ids be listed as a root
            // instead of being dropped.
            var idler = kategoriler.Select(k => k.Id).ToHashSet();
            // Depth-first walk. Each category is added right after its parent, indented four
            // spaces per level, and linked into the parent's Children, which Filtrele uses to
            // include subcategories. Example: A(1), B(2, parent 1) and C(3, parent 9) give the
            // rows "Tüm Kategoriler", "A", "    B", "C".
            void Ekle(int? ustId, int derinlik, CategoryNode? ust)
            {
                // At depth 0, the roots are categories with no parent or with a parent that is
                // missing. Below that, the walk takes the direct children of ustId, sorted by
                // name.
                foreach (var k in kategoriler.Where(k => derinlik == 0 ? k.ParentId is null || !idler.Contains(k.ParentId.Value) : k.ParentId == ustId).OrderBy(k => k.Name))
                {
                    var dugum = new CategoryNode { Id = k.Id, ParentId = k.ParentId, Name = k.Name ?? "", QuestionCount = k.QuestionCount, DisplayName = new string(' ', derinlik * 4) + k.Name };
                    ust?.Children.Add(dugum);
                    Kategoriler.Add(dugum);
                    Ekle(k.Id, derinlik + 1, dugum);
                }
            }
            Ekle(null, 0, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test seçimi: yerel veriler okunamadı");
            // The task is discarded so the load does not wait out the notice's 3.5-second display.
            _ = BildirAsync("Yerel veriler okunamadı: " + ex.Message);
        }
        // This call is outside the try, so a database failure still shows the cached tests. An
        // exception from the cache read is not caught in this method.
        await TestleriOkuAsync();
    }

    private async Task TestleriOkuAsync()
    {
        // The DTO list is replaced, so later question and media lookups see this read.
        _testDtolari = await TestCacheDosyasi.OkuAsync();
        _tumTestler.Clear();
        foreach (var t in _testDtolari)
        {
            // The name falls back from TestName to Name to "Test #id". QuestionCount uses the
            // declared count when it is positive, otherwise the number of questions sent. Example:
            // a declared count of 0 with 12 questions shows 12.
            _tumTestler.Add(new TestListItem
            {
                TestId = t.Id,
                TestName = t.TestName ?? t.Name ?? $"Test #{t.Id}",
                CategoryIds = t.CategoryIds ?? [],
                CategoryNames = string.Join(", ", t.CategoryNames ?? []),
                CategoryNameParts = t.CategoryNames ?? [],
                Level = t.Level ?? "",
                GradeLevel = t.GradeLevel ?? "",
                QuestionCount = t.QuestionCount > 0 ? t.QuestionCount : t.Questions?.Count ?? 0,
            });
        }
        // The items are new instances on every read, so their solved flags must be set again
        // before filtering.
        CozulenleriIsaretle();
        Filtrele();
    }

    /// <summary>
    /// Solved status depends on the classroom, not on which tests are visible, so only the flags
    /// are refreshed.
    /// </summary>
    partial void OnSeciliSinifFiltresiChanged(ClassroomItem? value) => CozulenleriIsaretle();
    partial void OnSeciliKategoriChanged(CategoryNode? value) => Filtrele();
    partial void OnAramaMetniChanged(string value) => Filtrele();

    /// <summary>
    /// Joins only the non-blank parts with " • ". Example: category "Math", a blank grade, level
    /// "Easy" and 10 questions give "Math • Easy • 10 soru".
    /// </summary>
    partial void OnSeciliTestChanged(TestListItem? value)
    {
        Ad = value?.TestName ?? "Test seçilmedi";
        Aciklama = value is null
            ? "Başlatmak için listeden bir test seçin"
            : string.Join(" • ", new[] { value.CategoryNames, value.GradeLevel, value.Level, $"{value.QuestionCount} soru" }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// With no classroom selected, every test is unsolved. Otherwise a test is solved when the
    /// (classroom id, test id) pair was found in the local answers.
    /// </summary>
    private void CozulenleriIsaretle()
    {
        var sinif = SeciliSinifFiltresi;
        foreach (var t in _tumTestler)
            t.IsSolved = sinif is not null && _cozulenler.Contains((sinif.Id, t.TestId));
    }

    private void Filtrele()
    {
        // Seçili kategori alt kategorileriyle birlikte; null ya da "tümü" (Id 0) süzmez.
        HashSet<int>? kapsam = null;
        // Collects the selected category and every descendant, using an explicit stack over
        // Children. Children is filled only by LoadAsync's tree walk.
        if (SeciliKategori is { Id: > 0 } kat)
        {
            kapsam = [kat.Id];
            var yigin = new Stack<CategoryNode>([kat]);
            while (yigin.TryPop(out var d))
                foreach (var c in d.Children) { kapsam.Add(c.Id); yigin.Push(c); }
        }
        // A blank search matches every name, because Contains with an empty string returns true.
        var arama = AramaMetni?.Trim() ?? "";
        var secili = SeciliTest;

        Testler.Clear();
        // A test matches when any of its category ids is in scope and its name contains the search
        // text, ignoring case under the current culture.
        foreach (var t in _tumTestler.Where(t => (kapsam is null || t.CategoryIds.Any(kapsam.Contains))
                                                 && t.TestName.Contains(arama, StringComparison.CurrentCultureIgnoreCase)))
            Testler.Add(t);
        // Keeps the selection if it is still visible. Otherwise it is cleared, which resets Ad and
        // Aciklama through OnSeciliTestChanged.
        SeciliTest = secili is not null && Testler.Contains(secili) ? secili : null;

        TestSayisi = Testler.Count;
        // The empty-state text shows only when nothing matches. It tells an empty cache apart from
        // a filter that hides everything.
        TestCountVisible = Testler.Count == 0;
        TestCountText = _tumTestler.Count == 0 ? "Kayıtlı test yok — önce verileri eşitleyin" : "Filtreye uyan test yok";
    }

    [RelayCommand]
    private void Back() => _nav.GoBack();

    /// <summary>Testleri kategori kategori sunucudan yeniden çekip önbelleğe yazar; hata olursa eldeki liste kalır.</summary>
    [RelayCommand]
    private async Task Yenile()
    {
        try
        {
            // Categories are fetched first, then each category's tests. Any unsuccessful response
            // throws before the cache write, so this path never stores a partial list.
            var kat = await _api.GetCategoriesAsync();
            if (kat?.Success != true) throw new InvalidOperationException(kat?.ErrorMessage ?? "sunucudan yanıt alınamadı");
            var testler = new Dictionary<int, TestsDto>();
            foreach (var k in kat.ReturnData ?? [])
            {
                var res = await _api.GetTestsByCategoryAsync(k.Id);
                if (res?.Success != true) throw new InvalidOperationException(res?.ErrorMessage ?? "sunucudan yanıt alınamadı");
                // A test in several categories arrives once per category; TryAdd keeps the first
                // copy.
                foreach (var t in res.ReturnData ?? []) testler.TryAdd(t.Id, t);
            }
            // After writing, the list is reloaded from the cache, so the screen shows exactly what
            // was stored.
            await TestCacheDosyasi.YazAsync(testler.Values.ToList());
            await TestleriOkuAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test listesi sunucudan yenilenemedi");
            _ = BildirAsync($"Test listesi sunucudan alınamadı ({ex.Message}). Kayıtlı liste gösteriliyor.");
        }
    }

    [RelayCommand]
    private void SorulariGoster(TestListItem? satir)
    {
        // Takes the clicked row, or the current selection when the row is null. Selecting the row
        // also updates Ad and Aciklama.
        satir ??= SeciliTest;
        if (satir is null) return;
        SeciliTest = satir;
        // A test missing from the cached DTOs, or one with null questions, gives an empty list.
        var sorular = _testDtolari.FirstOrDefault(t => t.Id == satir.TestId)?.Questions ?? [];
        Sorular.Clear();
        // Sira is 1-based display order, matching the order the questions are stored in.
        for (int i = 0; i < sorular.Count; i++)
        {
            var q = sorular[i];
            Sorular.Add(new QuestionRow
            {
                Sira = i + 1,
                QuestionId = q.Id,
                Title = q.QuestionTitle ?? "",
                Answer = q.Answer ?? "",
                TimeToAnswer = q.TimeToAnswer,
                Level = q.Level ?? "",
                HasImage = !string.IsNullOrWhiteSpace(q.ImageUrl),
                HasSound = !string.IsNullOrWhiteSpace(q.SoundUrl),
            });
        }
        SorularBaslik = satir.TestName;
        // Example: 5 questions in "Math" give "5 soru • Math". A blank category list leaves only
        // "5 soru".
        SorularAltBaslik = string.Join(" • ", new[] { $"{sorular.Count} soru", satir.CategoryNames }.Where(s => !string.IsNullOrWhiteSpace(s)));
        SorularGorunur = true;
    }

    [RelayCommand]
    private void SorulariKapat() => SorularGorunur = false;

    /// <summary>
    /// Seçili testin medyasını indirir (üst sınır <see cref="HazirlanmaSiniriSn"/>), oturuma yazar ve
    /// yoklama ekranına geçer.
    /// </summary>
    [RelayCommand]
    private async Task Baslat()
    {
        if (Hazirlaniyor) return;
        var secili = SeciliTest;
        // Questions and media URLs are read from the cached DTO, not from the list item.
        var test = secili is null ? null : _testDtolari.FirstOrDefault(t => t.Id == secili.TestId);
        if (secili is null || test is null)
        {
            _ = BildirAsync("Önce listeden bir test seçin.");
            return;
        }
        var sorular = test.Questions ?? [];
        if (sorular.Count == 0)
        {
            _ = BildirAsync("Bu testte soru yok; başlatılamaz.");
            return;
        }

        SorularGorunur = false;
        // Collects every question's image and sound URLs plus the test video, dropping blanks and
        // duplicates so each file is fetched once. Example: 3 questions sharing one image, each
        // with its own sound, plus a video give 5 URLs.
        var adresler = sorular.SelectMany(q => new[] { q.ImageUrl, q.SoundUrl }).Append(test.VideoUrl)
            .Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u!).Distinct().ToList();
        // Maps each URL to a local path. A URL missing from the map was not reached before the
        // limit; a null value is what GetLocalPathAsync returned.
        var yollar = new Dictionary<string, string?>();

        Mesaj = "Test hazırlanıyor";
        HazirlanmaGecenSn = 0;
        HazirlanmaSayaci = $"0 / {HazirlanmaSiniriSn} sn";
        Hazirlaniyor = true;
        // Cancels itself after HazirlanmaSiniriSn seconds. The same token stops both the download
        // loop and the counter.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(HazirlanmaSiniriSn));
        // The counter runs alongside the downloads and is awaited only in finally.
        var sayac = SayacAsync(Stopwatch.StartNew(), cts.Token);
        try
        {
            foreach (var url in adresler)
            {
                // Progress is written into Aciklama. Example: the third of five URLs shows
                // "(3/5)".
                Aciklama = $"Görseller, sesler ve video indiriliyor ({yollar.Count + 1}/{adresler.Count})";
                yollar[url] = await _media.GetLocalPathAsync(url, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Only the timeout is handled here. Preparation continues with whatever was
            // downloaded.
            _logger.LogWarning("Medya hazırlığı {Sn} sn sınırını aştı; eksikler soru ekranında yeniden denenecek", HazirlanmaSiniriSn);
        }
        finally
        {
            // Cancelling stops the counter when downloads finished early. Awaiting it ensures the
            // counter writes no more properties after Hazirlaniyor is reset.
            cts.Cancel();
            await sayac;
        }
        // Counts both the URLs never reached and those mapped to null. Example: 5 URLs, a timeout
        // after 3, and one null among them give 5 - 2 = 3 missing.
        var eksik = adresler.Count - yollar.Values.Count(y => y is not null);
        if (eksik > 0) _logger.LogWarning("Test {TestId}: {Eksik}/{Toplam} medya dosyası indirilemedi", test.Id, eksik, adresler.Count);

        _session.SelectedTestId = test.Id;
        _session.SelectedTestName = secili.TestName;
        // Uses the selected category when it is a real one, otherwise the test's first category
        // id, otherwise null.
        _session.SelectedCategoryId = SeciliKategori is { Id: > 0 } kat ? kat.Id : test.CategoryIds is { Count: > 0 } ids ? ids[0] : null;
        _session.SelectedTestQuestions = sorular.ToList();
        // The video path is the local file if one was obtained, otherwise null.
        _session.SelectedTestVideoPath = test.VideoUrl is { } v ? yollar.GetValueOrDefault(v) : null;
        // Every start gets a fresh quiz id, even for the same test.
        _session.CurrentQuizId = Guid.NewGuid();
        _session.PostYoklamaFlow = PostYoklamaFlow.StartTest;
        _session.IsKumandaAtamaModu = false;
        _logger.LogInformation("Test {TestId} '{Ad}' başlatılıyor ({Soru} soru, quiz {Quiz})", test.Id, secili.TestName, sorular.Count, _session.CurrentQuizId);

        Hazirlaniyor = false;
        // Restores Aciklama, which the download loop overwrote with progress text.
        OnSeciliTestChanged(secili);
        _nav.NavigateTo<SelectClassroomView>();
    }

    /// <summary>
    /// Updates the counter every 250 ms until the token is cancelled, capping the shown value at
    /// the limit. Cancellation during the delay ends the loop through the swallowed exception.
    /// Example: 12.7 s elapsed shows "12 / 60 sn".
    /// </summary>
    private async Task SayacAsync(Stopwatch saat, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(250, ct);
                var sn = Math.Min(saat.Elapsed.TotalSeconds, HazirlanmaSiniriSn);
                HazirlanmaGecenSn = sn;
                HazirlanmaSayaci = $"{(int)sn} / {HazirlanmaSiniriSn} sn";
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shows the text for ms milliseconds. Example: notice 1 at 0 ms and notice 2 at 1000 ms; at
    /// 3500 ms notice 1's sequence is 1 but the current one is 2, so the banner stays until 4500
    /// ms.
    /// </summary>
    private async Task BildirAsync(string metin, int ms = 3500)
    {
        var sira = ++_bildirimSirasi;
        BildirimMetni = metin;
        BildirimGorunur = true;
        await Task.Delay(ms);
        if (sira == _bildirimSirasi) BildirimGorunur = false;
    }
}
