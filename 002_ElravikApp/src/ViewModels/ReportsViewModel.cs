/*
 * Builds the reports screen: a list of solved quizzes for the session's school and, for one chosen
 * quiz, a student-by-question answer matrix with whole-test and per-question counts. LoadAsync
 * fetches the school's solved answer rows from the API, reads test names and questions from the
 * test cache file into _testSorulari, and groups the rows by quiz into ReportList. ShowDetail
 * fills DetailItems from the server, or from local SQLite answers when the server gives nothing.
 * It then adds placeholder rows for unanswered student–question pairs and computes the test
 * totals, and SelectQuestion derives one question's counts from those same rows. IsLoading is the
 * shared flag that keeps the two loads from overlapping.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;
using System.Collections.ObjectModel;

namespace Elravik.App.ViewModels;

/// <summary>
/// Raporlar ekranı — iki görünüm:
/// 1) Testler: okulun çözülmüş test/sınıf özetleri (rapor tablosu)
/// 2) Detay: seçilen test için öğrenci × soru cevap matrisi
/// Detay kaynağı önceliği: sunucu → yerel SQLite
/// </summary>
public partial class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Each load opens its own short-lived context from this factory and disposes it with await
    /// using, so no context is held between loads.
    /// </summary>
    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly IQuestionApi _api;
    private readonly AppSession _session;
    private readonly INavigationService _nav;
    private readonly ILogger<ReportsViewModel> _logger;

    // ==================== GÖRÜNÜM ====================
    [ObservableProperty] private bool _isShowingList = true;
    /// <summary>
    /// LoadAsync, ShowDetail and BackToList set this flag and IsShowingList as a pair, one true and
    /// one false, to switch between the list and detail views.
    /// </summary>
    [ObservableProperty] private bool _isShowingDetail;
    /// <summary>
    /// Checked at the start of LoadAsync and ShowDetail; it is cleared in their finally blocks, so
    /// an exception cannot leave it stuck on.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _loadingText = "Raporlar yükleniyor...";
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private ReportListItem? _selectedReport;

    /// <summary>Test rapor tablosu (üst satır).</summary>
    public ObservableCollection<ReportListItem> ReportList { get; } = new();

    /// <summary>Seçilen testin icra detayları (öğrenci × soru).</summary>
    public ObservableCollection<ReportDetailItem> DetailItems { get; } = new();

    // ------------------------------------------------------------------
    // Detay paneli — seçilen SORU satırının istatistiği:
    // kaç öğrenci doğru bildi / yanlış bildi / boş geçti + başarı oranı.
    // ------------------------------------------------------------------
    [ObservableProperty] private string _selectedQuestionTitle = string.Empty;
    /// <summary>
    /// False after ResetQuestionStats and true once SelectQuestion has run for a row.
    /// </summary>
    [ObservableProperty] private bool _hasSelectedQuestion;
    [ObservableProperty] private int _questionCorrectCount;
    [ObservableProperty] private int _questionWrongCount;
    [ObservableProperty] private int _questionEmptyCount;
    /// <summary>
    /// A percentage from 0 to 100, rounded to two decimals, and 0 when the question has no counted
    /// rows.
    /// </summary>
    [ObservableProperty] private double _questionSuccessRate;

    /// <summary>Quiz'deki öğrenci sayısı — liste satırı ve DetailItems'tan türetilir.</summary>
    private int _quizOgrenciSayisi;

    // ------------------------------------------------------------------
    // Detay paneli — TEST geneli (sunucu oranları; alınamazsa yerel satırlardan).
    // ------------------------------------------------------------------
    [ObservableProperty] private string _testName = string.Empty;
    [ObservableProperty] private string _testClassroom = string.Empty;
    [ObservableProperty] private string _testDate = string.Empty;
    [ObservableProperty] private int _testTotalQuestions;
    [ObservableProperty] private int _testCorrectCount;
    [ObservableProperty] private int _testWrongCount;
    [ObservableProperty] private int _testEmptyCount;
    /// <summary>
    /// Computed as correct / (correct + wrong + empty) × 100; for example 6 correct, 3 wrong and 1
    /// empty gives 60.
    /// </summary>
    [ObservableProperty] private double _testSuccessRate;

    /// <summary>Test soruları cache'i (test-id → sorular) — LoadAsync'te doldurulur.</summary>
    private readonly Dictionary<int, List<QuestionDto>> _testSorulari = new();   // test-id → sorular (cache'den)

    // ==================== CONSTRUCTOR ====================

    public ReportsViewModel(
        IDbContextFactory<ElravikDbContext> factory,
        IQuestionApi api,
        AppSession session,
        INavigationService nav,
        ILogger<ReportsViewModel> logger)
    {
        _factory = factory;
        _api = api;
        _session = session;
        _nav = nav;
        _logger = logger;
    }

    // ==================== YÜKLEME ====================

    public async Task LoadAsync()
    {
        // Ignored while a detail load runs, as ShowDetail is while any load runs.
        if (IsLoading) return;
        IsShowingList = true;
        IsShowingDetail = false;
        LoadingText = "Raporlar yükleniyor...";
        IsLoading = true;
        ReportList.Clear();

        try
        {
            if (_session.CurrentSetting == null)
            {
                Status = "Oturum bulunamadı — Ayarlar'dan giriş yapın";
                return;
            }

            var res = await _api.GetSolvedAnswersAsync(_session.CurrentSetting.SchoolId);
            // The != true test treats a null response the same as an explicit failure.
            if (res?.Success != true)
            {
                var err = res?.ErrorMessage ?? "sunucudan yanıt alınamadı";
                Status = $"Raporlar alınamadı: {err}";
                _logger.LogWarning("Rapor listesi alınamadı: {Err}", err);
                return;
            }

            var rows = res.ReturnData;
            if (rows == null || rows.Count <= 0)
            {
                Status = "Henüz çözülmüş test yok";
                return;
            }

            // This must run before the grouping below: it refills _testSorulari, which
            // QuestionCount reads, and ShowDetail later relies on the same cache.
            var testAdlari = await LoadTestNamesAsync();
            await using (var ctx = await _factory.CreateDbContextAsync())
            {
                // A null classroom name becomes an empty string, so the list falls back to "Sınıf
                // #id" for it just as for a missing id.
                var sinifAdlari = await ctx.Classrooms.AsNoTracking()
                    .ToDictionaryAsync(c => c.Id, c => c.Name ?? "");

                // One list row per QuizId, newest first. For example, 10 answer rows of quiz 7
                // from 3 students, 6 of them non-empty and matching the correct answer
                // case-insensitively, give StudentCount 3, AnswerCount 10 and CorrectCount 6. Test
                // and classroom come from the group's first row.
                foreach (var item in rows
                    .GroupBy(r => r.QuizId)
                    .Select(g =>
                    {
                        var first = g.First();
                        // A row's date is SaveDate unless it is the default value, in which case
                        // LocalAnswerTime is used; the group's latest such date becomes the quiz
                        // date.
                        var tarih = g.Max(r => r.SaveDate != default ? r.SaveDate : r.LocalAnswerTime);
                        return new ReportListItem
                        {
                            QuizId = g.Key,
                            TestId = first.TestId,
                            SolvedDate = tarih,
                            ClassroomName = sinifAdlari.TryGetValue(first.ClassroomId, out var s) && s.Length > 0
                                ? s : $"Sınıf #{first.ClassroomId}",
                            TestName = testAdlari.TryGetValue(first.TestId, out var t) ? t : $"Test #{first.TestId}",
                            StudentCount = g.Select(r => r.StudentId).Distinct().Count(),
                            AnswerCount = g.Count(),
                            QuestionCount = _testSorulari.TryGetValue(first.TestId, out var q) ? q.Count : 0,
                            CorrectCount = g.Count(r => !string.IsNullOrEmpty(r.Answer) &&
                                                        string.Equals(r.Answer, r.CorrectAnswer, StringComparison.OrdinalIgnoreCase))
                        };
                    })
                    .OrderByDescending(x => x.SolvedDate)
                    .ToList())
                {
                    ReportList.Add(item);
                }
            }

            // Shows quiz count and raw answer-row count, e.g. "4 çözülmüş test (120 cevap kaydı)".
            Status = $"{ReportList.Count} çözülmüş test ({rows.Count} cevap kaydı)";
            _logger.LogInformation("Rapor listesi: {Quiz} quiz / {Row} cevap satırı", ReportList.Count, rows.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rapor listesi yüklenemedi");
            Status = "Hata: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Test adlarını ve sorularını test cache dosyasından okur.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadTestNamesAsync()
    {
        var map = new Dictionary<int, string>();
        // The cache is cleared first, so questions from an earlier load do not survive when the
        // file no longer lists a test; on an exception, whatever was added before it is kept.
        _testSorulari.Clear();
        try
        {
            var testler = await TestCacheDosyasi.OkuAsync();
            if (testler.Count == 0) return map;

            foreach (var t in testler)
            {
                // TestName wins over Name. A blank result gets no entry, so the list shows "Test
                // #id", and tests without questions get no _testSorulari entry, which makes
                // SoruSayisi and BosSatirlariEkle fall back.
                var ad = t.TestName ?? t.Name;
                if (!string.IsNullOrWhiteSpace(ad)) map[t.Id] = ad;
                if (t.Questions != null && t.Questions.Count > 0) _testSorulari[t.Id] = t.Questions;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Test adları cache'den okunamadı");
        }
        return map;
    }

    // ==================== KOMUTLAR ====================

    /// <summary>Satıra tıklayınca test detayını sunucudan, başarısızsa yerelden kurar.</summary>
    [RelayCommand]
    private async Task ShowDetail(ReportListItem? item)
    {
        // A null row is ignored, as is a click while either load is running.
        if (item == null || IsLoading) return;
        DetailItems.Clear();
        // Clears the previous question's panel so it does not show figures from another test.
        ResetQuestionStats();

        LoadingText = "Test detayı yükleniyor...";
        IsLoading = true;

        try
        {
            // Başlık bilgisi listeden
            TestName = item.TestName;
            // The header starts from the list row and may be overwritten below by server values,
            // first from the detail rows and then from the rates response.
            TestClassroom = item.ClassroomName;
            TestDate = item.SolvedDateText;

            // YÖNTEM 1: Sunucudan detay (öğrenci + soru-doğru-cevap tek istekte)
            var sunucu = await SunucudanAsync(() => _api.GetSolvedTestQuestionsAsync(item.QuizId));
            // A null here means the server was unreachable, failed, or returned no data.
            var satirlar = sunucu?.Success == true ? sunucu.ReturnData : null;

            // A successful but empty server answer also falls back to local records, and in that
            // case no warning is logged.
            if (satirlar != null && satirlar.Count > 0)
            {
                // Server rows are ordered by question id, then student name; BosSatirlariEkle may
                // re-sort them later.
                foreach (var r in satirlar.OrderBy(r => r.QuestionId).ThenBy(r => r.StudentName))
                {
                    DetailItems.Add(new ReportDetailItem
                    {
                        StudentId = r.StudentId,
                        StudentName = r.StudentName ?? "?",
                        IsCorrect = r.IsCorrect,
                        Answer = r.Answer ?? string.Empty,
                        CorrectAnswer = r.CorrectAnswer ?? string.Empty,
                        AnswerTimeSec = r.QuestionAnswerTimeSecond,
                        QuestionTitle = string.IsNullOrWhiteSpace(r.QuestionTitle) ? $"Soru #{r.QuestionId}" : r.QuestionTitle,
                        QuestionId = r.QuestionId
                    });
                }

                // Detay panelindeki başlıklar da sunucudan (en yeni bilgi)
                if (!string.IsNullOrWhiteSpace(satirlar[0].TestName))
                    TestName = satirlar[0].TestName;
                // ClassroomName is preferred and ClassName is used only when it is null.
                var sinifAdi = satirlar[0].ClassroomName ?? satirlar[0].ClassName;
                if (!string.IsNullOrWhiteSpace(sinifAdi))
                    TestClassroom = sinifAdi;
            }
            else
            {
                // Only an explicit failure is logged here; an unreachable server is logged in
                // SunucudanAsync.
                if (sunucu != null && !sunucu.Success)
                    _logger.LogWarning("Detay sunucudan alınamadı, yerele düşülüyor: {Err}", sunucu.ErrorMessage);
                await LoadDetailFromLocalAsync(item);
            }

            // Quiz'deki öğrenci sayısı = liste satırındaki StudentCount ile detaydaki öğrencilerden büyüğü
            _quizOgrenciSayisi = Math.Max(item.StudentCount, DetailItems.Select(d => d.StudentId).Distinct().Count());
            // Must run before the rate calculation, because BosCevapSayisi counts the placeholder
            // rows this adds.
            BosSatirlariEkle(item.TestId);

            // ---- Test geneli oranlar: sunucu ----
            var oranRes = await SunucudanAsync(() => _api.GetSolvedTestRatesAsync(item.QuizId));
            if (oranRes?.Success == true && oranRes.ReturnData is { } o)
            {
                // The cached question count wins over the server's QuestionNumber.
                TestTotalQuestions = SoruSayisi(item.TestId, o.QuestionNumber);
                TestCorrectCount = o.CorrectAnswerNumber;
                TestWrongCount = o.WrongAnswerNumber;
                // Correct and wrong counts come from the server, but the empty count is still
                // derived from DetailItems.
                TestEmptyCount = BosCevapSayisi(TestTotalQuestions);
                var oToplam = TestCorrectCount + TestWrongCount + TestEmptyCount;
                TestSuccessRate = oToplam > 0 ? Math.Round((double)TestCorrectCount / oToplam * 100.0, 2) : 0;

                if (!string.IsNullOrWhiteSpace(o.TestName)) TestName = o.TestName;
                if (!string.IsNullOrWhiteSpace(o.ClassroomName)) TestClassroom = o.ClassroomName;
                // The server date replaces the list row's date text only when it is not the
                // default value.
                if (o.SolvedDate != default) TestDate = o.SolvedDate.ToString("dd.MM.yyyy HH:mm");
            }
            else
            {
                // Sunucu yanıt vermediyse: yerelden kurulan satırlardan hesapla
                var soruSayisi = SoruSayisi(item.TestId, 0);
                TestTotalQuestions = soruSayisi;
                // Here all counts come from DetailItems; a wrong row is one that is neither
                // correct nor a placeholder.
                TestCorrectCount = DetailItems.Count(d => d.IsCorrect);
                TestWrongCount = DetailItems.Count(d => !d.IsCorrect && !d.IsEmpty);
                TestEmptyCount = BosCevapSayisi(soruSayisi);
                var toplam = TestCorrectCount + TestWrongCount + TestEmptyCount;
                TestSuccessRate = toplam > 0 ? Math.Round((double)TestCorrectCount / toplam * 100.0, 2) : 0;
                if (oranRes != null && !oranRes.Success)
                    _logger.LogWarning("Test özeti alınamadı: {Err}", oranRes.ErrorMessage);
            }

            // The detail view is shown even when DetailItems is empty; the status text then says
            // no answers were found.
            IsShowingList = false;
            IsShowingDetail = true;
            Status = DetailItems.Count == 0
                ? "Bu teste ait cevap kaydı bulunamadı"
                : $"{DetailItems.Count} cevap kaydı — bir satıra tıklayarak soru istatistiğini görün";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test detay yüklenemedi");
            // Any exception other than the two handled in SunucudanAsync ends here, and the view
            // stays where it was.
            Status = "Detay yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Detay için sunucu çağrısı: sunucuya ulaşılamazsa (çevrimdışı, zaman aşımı) null döner,
    /// detay ve oranlar yerel kayıtlardan kurulur.
    /// </summary>
    private async Task<T?> SunucudanAsync<T>(Func<Task<T>> cagri) where T : class
    {
        try
        {
            // Only HttpRequestException and TaskCanceledException are caught; anything else
            // propagates to ShowDetail's catch.
            return await cagri();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning("Sunucuya ulaşılamadı, detay yerelden kuruluyor: {Err}", ex.Message);
            // Returning null lets the caller tell "unreachable" apart from a response with Success
            // false, which it logs separately.
            return null;
        }
    }

    /// <summary>
    /// Boş cevap sayısı: boş satır varsa onların sayısı; yoksa
    /// öğrenci sayısı × test soru sayısı − boş olmayan satır.
    /// </summary>
    private int BosCevapSayisi(int soruSayisi)
    {
        // Placeholder rows, when present, are taken as the exact empty count.
        var bos = DetailItems.Count(d => d.IsEmpty);
        if (bos > 0) return bos;

        var ogrenci = DetailItems.Select(d => d.StudentId).Distinct().Count();
        if (ogrenci == 0 || soruSayisi <= 0) return 0;
        // Without placeholders the gap is estimated: 3 students × 5 questions − 12 answered rows =
        // 3 empty; it never goes below 0.
        return Math.Max(0, ogrenci * soruSayisi - DetailItems.Count(d => !d.IsEmpty));
    }

    /// <summary>
    /// Cevabı olmayan öğrenci+soru çiftlerini boş cevap satırı olarak üretir.
    /// Testin soruları cache'de yoksa üretilmez.
    /// </summary>
    private void BosSatirlariEkle(int testId)
    {
        // Without cached questions there is no way to know which questions went unanswered, so
        // nothing is added.
        if (!_testSorulari.TryGetValue(testId, out var sorular) || sorular.Count == 0)
        {
            _logger.LogInformation("Test {Id} soruları cache'de yok — boş satırlar üretilemedi", testId);
            return;
        }

        // Each student's name is taken from that student's first row.
        var ogrenciler = DetailItems.GroupBy(d => d.StudentId)
            .Select(g => (StudentId: g.Key, StudentName: g.First().StudentName)).ToList();
        if (ogrenciler.Count == 0) return;

        // Pairs already answered are skipped, so each student–question pair appears at most once
        // among the added rows. For example, 2 questions × 3 students with 4 answered pairs adds 2
        // rows.
        var cevaplananlar = DetailItems.Select(d => (d.StudentId, d.QuestionId)).ToHashSet();
        var eklenen = 0;

        foreach (var soru in sorular)
            foreach (var o in ogrenciler)
            {
                if (cevaplananlar.Contains((o.StudentId, soru.Id))) continue;
                DetailItems.Add(new ReportDetailItem
                {
                    StudentId = o.StudentId,
                    StudentName = o.StudentName,
                    IsEmpty = true,
                    IsCorrect = false,
                    Answer = string.Empty,
                    CorrectAnswer = soru.Answer ?? string.Empty,
                    AnswerTimeSec = 0,
                    QuestionTitle = string.IsNullOrWhiteSpace(soru.QuestionTitle) ? $"Soru #{soru.Id}" : soru.QuestionTitle,
                    QuestionId = soru.Id
                });
                eklenen++;
            }

        // When nothing was added, the order from the server or local load is kept.
        if (eklenen == 0) return;

        // Sıra: soru sırasına göre, aynı soruda öğrenci adına göre artan
        var siralilar = DetailItems
            .OrderBy(d => sorular.FindIndex(s => s.Id == d.QuestionId))
            .ThenBy(d => d.StudentName, StringComparer.CurrentCulture)
            .ToList();
        // The collection is rebuilt in cached question order. Rows whose question is not in the
        // cache get index −1 and so sort first; within a question, names use current-culture
        // comparison.
        DetailItems.Clear();
        foreach (var s in siralilar) DetailItems.Add(s);

        _logger.LogInformation("{Count} boş cevap satırı üretildi", eklenen);
    }

    /// <summary>Seçilen testin soru sayısı: önce cache'deki sorular (güvenilir), sonra sunucunun verdiği, en son detay satırları.</summary>
    private int SoruSayisi(int testId, int sunucununVerdigi)
    {
        // Order of sources: cached questions, then the server's value when positive, then the
        // distinct question ids in DetailItems.
        if (_testSorulari.TryGetValue(testId, out var sorular) && sorular.Count > 0)
            return sorular.Count;
        if (sunucununVerdigi > 0)
            return sunucununVerdigi;
        return DetailItems.Select(d => d.QuestionId).Distinct().Count();
    }

    /// <summary>Yerel SQLite'tan detay kurar (sunucu geçemezse veya çevrimdışıyken).</summary>
    private async Task LoadDetailFromLocalAsync(ReportListItem item)
    {
        // Reads only this quiz's answers, ordered by question id, and looks up student names in
        // the same context.
        await using (var ctx = await _factory.CreateDbContextAsync())
        {
            // Yalnızca bu quizin çözüm kayıtları
            var answers = await ctx.QuestionAnswers.AsNoTracking()
                .Where(a => a.QuizId == item.QuizId)
                .OrderBy(a => a.QuestionId)
                .ToListAsync();

            var studentIds = answers.Select(a => a.StudentId).Distinct().ToList();
            // A null NameSurname and a student missing from the table both yield "Öğrenci #id".
            var isimler = await ctx.Students.Where(s => studentIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.NameSurname ?? $"Öğrenci #{s.Id}");

            foreach (var a in answers)
            {
                // Like the list's correct count: a non-empty answer, compared ignoring case.
                var dogru = !string.IsNullOrEmpty(a.Answer) &&
                            string.Equals(a.Answer, a.CorrectAnswer, StringComparison.OrdinalIgnoreCase);
                // Local records give no question title here, so every title is "Soru #id".
                DetailItems.Add(new ReportDetailItem
                {
                    StudentId = a.StudentId,
                    StudentName = isimler.TryGetValue(a.StudentId, out var n) ? n : $"Öğrenci #{a.StudentId}",
                    IsCorrect = dogru,
                    Answer = a.Answer ?? string.Empty,
                    CorrectAnswer = a.CorrectAnswer ?? string.Empty,
                    AnswerTimeSec = a.QuestionAnswerTimeSecond,
                    QuestionTitle = $"Soru #{a.QuestionId}",
                    QuestionId = a.QuestionId
                });
            }
            _logger.LogInformation("Detay yerel kayıtlardan kuruldu: {Count} cevap", DetailItems.Count);
        }
    }

    /// <summary>
    /// Satırdaki sorunun istatistiğini hesaplar (doğru / yanlış / boş sayısı ve başarı oranı).
    /// Seçilen sorunun satırları vurgulanır.
    /// </summary>
    [RelayCommand]
    private void SelectQuestion(ReportDetailItem? item)
    {
        if (item == null) return;

        // Every row is updated, so the previous question's highlight is cleared in the same pass.
        foreach (var d in DetailItems)
            d.IsHighlighted = d.QuestionId == item.QuestionId;

        var satirlar = DetailItems.Where(d => d.QuestionId == item.QuestionId).ToList();
        SelectedQuestionTitle = item.QuestionTitle;
        HasSelectedQuestion = true;
        QuestionCorrectCount = satirlar.Count(d => d.IsCorrect);
        QuestionWrongCount = satirlar.Count(d => !d.IsCorrect && !d.IsEmpty);
        // Boş: placeholder satırlar + kayıt hiç gelmeyen öğrenciler (quiz öğrenci sayısı − cevaplayan)
        var bos = satirlar.Count(d => d.IsEmpty);
        // Without placeholders, students with no row count as empty: with 25 quiz students and 22
        // rows for the question, 3 are empty.
        QuestionEmptyCount = bos > 0 ? bos : Math.Max(0, _quizOgrenciSayisi - satirlar.Count);
        var toplam = QuestionCorrectCount + QuestionWrongCount + QuestionEmptyCount;
        QuestionSuccessRate = toplam > 0 ? Math.Round((double)QuestionCorrectCount / toplam * 100.0, 2) : 0;
    }

    /// <summary>
    /// Returns the question panel to its unselected state; ShowDetail calls it before loading a new
    /// test.
    /// </summary>
    private void ResetQuestionStats()
    {
        SelectedQuestionTitle = string.Empty;
        HasSelectedQuestion = false;
        QuestionCorrectCount = 0;
        QuestionWrongCount = 0;
        QuestionEmptyCount = 0;
        QuestionSuccessRate = 0;
    }

    /// <summary>Detay görünümünden test listesine döner.</summary>
    [RelayCommand]
    private void BackToList()
    {
        IsShowingDetail = false;
        IsShowingList = true;
        // Clearing SelectedReport lets the same row be chosen again.
        SelectedReport = null;
        // Unlike LoadAsync's status, this one omits the answer-row count.
        Status = $"{ReportList.Count} çözülmüş test";
    }

    [RelayCommand]
    private async Task Yenile()
    {
        // LoadAsync switches back to the list view and rebuilds it from the server, unless a load
        // is running.
        await LoadAsync();
    }

    [RelayCommand]
    private void Geri()
    {
        // Leaves the reports screen through the navigation service; the view's state is left as it
        // is.
        _nav.GoBack();
    }
}
