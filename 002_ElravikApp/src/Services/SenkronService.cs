using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Elravik.App.Services.Api;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services;

/// <summary>
/// Sunucu ile eşitleme: <see cref="FullPullAsync"/> sınıf, öğrenci, kumanda, kategori ve
/// testleri çeker; hosted service döngüsü sunucuya gönderilmemiş cevapları yollar.
/// </summary>
public class SenkronService : IHostedService, IDisposable
{
    /// <summary>Bekleyen cevapların gönderilme aralığı.</summary>
    private static readonly TimeSpan GonderimAraligi = TimeSpan.FromSeconds(30);

    /// <summary>Bir istekte gönderilen en fazla cevap.</summary>
    private const int GonderimPaketi = 500;

    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly ISchoolApi _school;
    private readonly IQuestionApi _question;
    private readonly ITokenProvider _tokenProvider;
    private readonly AppSession _session;
    private readonly ILogger<SenkronService> _logger;

    /// <summary>Giriş, açılış, elle eşitleme aynı anda gelebilir: tek seferde bir pull.</summary>
    private readonly SemaphoreSlim _pullKilidi = new(1, 1);
    private readonly SemaphoreSlim _gonderimKilidi = new(1, 1);

    private CancellationTokenSource? _donguCts;
    private Task? _dongu;

    public SenkronService(IDbContextFactory<ElravikDbContext> factory, ISchoolApi school, IQuestionApi question, ITokenProvider tokenProvider, AppSession session, ILogger<SenkronService> logger)
    {
        _factory = factory;
        _school = school;
        _question = question;
        _tokenProvider = tokenProvider;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Okulun verisini sunucudan çekip yerel veritabanına (sunucu kimliğiyle) yazar; öğrencinin
    /// yerel "gelmedi" ve kumanda atama tarihleri korunur. Hata olursa fırlatır.
    /// </summary>
    /// <param name="press">Açılış otomatik senkronu false geçer; çekilen veri ikisinde de aynıdır.</param>
    public async Task FullPullAsync(int schoolId, CancellationToken ct = default, bool press = true)
    {
        await _pullKilidi.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _logger.LogInformation("Senkron başladı (okul {SchoolId}, elle: {Press})", schoolId, press);
            var siniflar = Veri(await _school.GetClassroomsAsync(schoolId, ct).ConfigureAwait(false));
            var ogrenciler = Veri(await _school.GetStudentsAsync(schoolId, ct).ConfigureAwait(false));
            var kumandalar = Veri(await _school.GetJoysticksAsync(schoolId, ct).ConfigureAwait(false));
            var kategoriler = Veri(await _question.GetCategoriesAsync(ct).ConfigureAwait(false));
            // A test can sit in several categories; the first copy of an id is kept.
            var testler = new Dictionary<int, TestsDto>();
            foreach (var k in kategoriler)
                foreach (var t in Veri(await _question.GetTestsByCategoryAsync(k.Id, ct).ConfigureAwait(false)))
                    testler.TryAdd(t.Id, t);

            await using (var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false))
            {
                await using var tx = await ctx.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
                var yerel = await ctx.Students.AsNoTracking().ToDictionaryAsync(s => s.Id, ct).ConfigureAwait(false);
                foreach (var s in ogrenciler)
                {
                    if (yerel.TryGetValue(s.Id, out var eski))
                    {
                        s.AbsentDate = eski.AbsentDate;
                        s.JoystickAssignedDate = eski.JoystickAssignedDate;
                    }
                }

                // Server data is replaced whole, so rows the server no longer has go too.
                await ctx.Classrooms.ExecuteDeleteAsync(ct).ConfigureAwait(false);
                await ctx.Students.ExecuteDeleteAsync(ct).ConfigureAwait(false);
                await ctx.Joysticks.ExecuteDeleteAsync(ct).ConfigureAwait(false);
                await ctx.Categories.ExecuteDeleteAsync(ct).ConfigureAwait(false);
                ctx.Classrooms.AddRange(siniflar.DistinctBy(x => x.Id));
                ctx.Students.AddRange(ogrenciler.DistinctBy(x => x.Id));
                ctx.Joysticks.AddRange(kumandalar.DistinctBy(x => x.Id));
                ctx.Categories.AddRange(kategoriler.DistinctBy(x => x.Id));
                await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
                await ctx.Settings.ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.IsSenkron, true)
                    .SetProperty(x => x.ProgressTime, DateTime.Now), ct).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
            }

            await TestCacheDosyasi.YazAsync(testler.Values.ToList(), ct).ConfigureAwait(false);
            _session.LastSyncAt = DateTime.Now;
            _logger.LogInformation("Senkron tamam: {Sinif} sınıf, {Ogrenci} öğrenci, {Kumanda} kumanda, {Kategori} kategori, {Test} test",
                siniflar.Count, ogrenciler.Count, kumandalar.Count, kategoriler.Count, testler.Count);
        }
        finally
        {
            _pullKilidi.Release();
        }
    }

    private static List<T> Veri<T>(ResultDto<List<T>>? res)
    {
        if (res?.Success != true)
            throw new InvalidOperationException(res?.ErrorMessage ?? "sunucudan yanıt alınamadı");
        return res.ReturnData ?? [];
    }

    /// <summary>
    /// Sunucuya aktarılmamış cevapları gönderir (geçerli token varken). Sunucu kabul ettiği
    /// paketler aktarıldı işaretlenir; dönen değer işaretlenen cevap sayısıdır.
    /// </summary>
    public async Task<int> BekleyenleriGonderAsync(CancellationToken ct = default)
    {
        // A refused token (401 already announced) is not retried until the next login.
        if (string.IsNullOrEmpty(_tokenProvider.GetToken()) || !(_tokenProvider.GetTokenExpire() > DateTime.Now) || _session.OturumDusmesiBildirildi)
            return 0;

        await _gonderimKilidi.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var gonderilen = 0;
            while (true)
            {
                await using var ctx = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
                var paket = await ctx.QuestionAnswers.AsNoTracking().Where(a => !a.IsTransferred)
                    .OrderBy(a => a.Id).Take(GonderimPaketi).ToListAsync(ct).ConfigureAwait(false);
                if (paket.Count == 0)
                    return gonderilen;

                var dto = paket.Select(SunucuDtosu).ToList();
                var res = await _question.PostAnswersAsync(dto, ct).ConfigureAwait(false);
                if (res?.Success != true)
                {
                    _logger.LogWarning("Cevaplar sunucuya gönderilemedi: {Hata}", res?.ErrorMessage);
                    return gonderilen;
                }

                var idler = paket.Select(a => a.Id).ToList();
                gonderilen += await ctx.QuestionAnswers.Where(a => idler.Contains(a.Id))
                    .ExecuteUpdateAsync(u => u.SetProperty(a => a.IsTransferred, true), CancellationToken.None).ConfigureAwait(false);
                _logger.LogInformation("{Adet} cevap sunucuya gönderildi", paket.Count);
            }
        }
        finally
        {
            _gonderimKilidi.Release();
        }
    }

    /// <summary>Yerel cevabın sunucuya gönderilen biçimi.</summary>
    public static QuestionAnswerToServerDto SunucuDtosu(QuestionAnswer a) => new()
    {
        QuizId = a.QuizId,
        TestId = a.TestId,
        ClassroomId = a.ClassroomId,
        StudentId = a.StudentId,
        QuestionId = a.QuestionId,
        Answer = a.Answer,
        CorrectAnswer = a.CorrectAnswer,
        QuestionAnswerTimeSecond = a.QuestionAnswerTimeSecond,
        LocalAnswerTime = a.LocalAnswerTime
    };

    /// <summary>UI thread'inde çağrılır: döngüyü thread pool'da başlatıp hemen döner.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _donguCts = new CancellationTokenSource();
        var ct = _donguCts.Token;
        _dongu = Task.Run(() => DonguAsync(ct), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task DonguAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(GonderimAraligi, ct).ConfigureAwait(false);
                await BekleyenleriGonderAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Offline or server error: the answers stay and are sent on a later round.
                _logger.LogWarning(ex, "Bekleyen cevap gönderimi başarısız");
            }
        }
    }

    /// <summary>UI thread'ini bloklayan çağrıdan gelir: UI'ya ihtiyaç duyan hiçbir şey beklenmez.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_dongu is null) return;
        _donguCts?.Cancel();
        try { await _dongu.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _donguCts?.Cancel();
        _donguCts?.Dispose();
    }
}
