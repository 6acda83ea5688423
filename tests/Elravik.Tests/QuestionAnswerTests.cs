using System.Net.Http.Headers;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elravik.Tests;

/// <summary>
/// QuestionAnswerViewModel as QuestionAnswerView joins it (AttachKumanda, InitFromSessionAsync), with
/// presses raised through KumandaService.TusGeldi, answers posted to the stand-in server (QuestionApi).
/// Seed tests: 202 (B, A, C), 301 (B img, A, B sound; video). Teacher remote EV0000FF.
/// </summary>
public class QuestionAnswerTests : IAsyncDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("elravik-qa-").FullName;
    private SunucuFixture _sunucu = null!;
    private IDbContextFactory<ElravikDbContext> _factory = null!;
    private HttpClient _http = null!;
    private readonly AppSession _session = new() { TeacherJoystickSerial = "EV0000FF" };
    private readonly KumandaService _kumanda;
    private readonly KayitNav _nav = new();
    private readonly KayitSes _ses = new();

    public QuestionAnswerTests()
    {
        _factory = new PooledDbContextFactory<ElravikDbContext>(new DbContextOptionsBuilder<ElravikDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_klasor, "elravik.db")}").Options);
        _kumanda = new KumandaService(NullLogger<KumandaService>.Instance, _factory);
    }

    private sealed class KayitNav : INavigationService
    {
        public List<string> Gidilen { get; } = new();
        public void NavigateTo<TView>() where TView : Avalonia.Controls.Control => Gidilen.Add(typeof(TView).Name);
        public void GoBack() => Gidilen.Add("Geri");
        public event Action<Avalonia.Controls.Control>? Navigated { add { } remove { } }
    }

    private sealed class KayitSes : IAudioPlayer
    {
        public List<string> Calinan { get; } = new();
        public Task PlayAsync(string filePath, CancellationToken ct = default) { Calinan.Add(filePath); return Task.CompletedTask; }
        public void Stop() { }
        public void Dispose() { }
    }

    private async Task<QuestionApi> GirisAsync()
    {
        _sunucu = await SunucuFixture.BaslatAsync();
        _http = new HttpClient { BaseAddress = new Uri(_sunucu.BaseUrl) };
        var giris = await new AuthApi(_http).LoginAsync(SunucuFixture.Telefon, SunucuFixture.Sifre);
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", giris.ReturnData!.Token);
        return new QuestionApi(_http);
    }

    /// <summary>Fills AppSession as test selection and attendance do, then opens the screen's VM.</summary>
    private async Task<QuestionAnswerViewModel> AcAsync(int testId, int kategori, Action? oncesi = null)
    {
        var api = await GirisAsync();
        await using (var ctx = await _factory.CreateDbContextAsync())
            await DatabaseInitializer.InitializeAsync(ctx);
        var test = (await api.GetTestsByCategoryAsync(kategori)).ReturnData!.Single(t => t.Id == testId);
        var media = new MediaCacheService(new ServiceCollection().AddHttpClient().BuildServiceProvider()
            .GetRequiredService<IHttpClientFactory>(), NullLogger<MediaCacheService>.Instance);
        _session.SelectedTestId = test.Id;
        _session.SelectedTestName = test.TestName;
        _session.SelectedTestQuestions = test.Questions!;
        _session.SelectedTestVideoPath = await media.GetLocalPathAsync(test.VideoUrl);
        _session.SelectedClassroom = new Classroom { Id = 11, SchoolId = 7, Name = "3-A" };
        _session.SelectedStudents =
        [
            new Student { Id = 1101, ClassroomId = 11, NameSurname = "Ali Demir", JoystickSerialNumber = "EV000101" },
            new Student { Id = 1102, ClassroomId = 11, NameSurname = "Zeynep Kaya", JoystickSerialNumber = "EV000102" },
            new Student { Id = 1103, ClassroomId = 11, NameSurname = "Mert Çelik", JoystickSerialNumber = "EV000103" },
        ];
        oncesi?.Invoke();
        var vm = new QuestionAnswerViewModel(_kumanda, _session, _factory, api, _ses, media, _nav,
            NullLogger<QuestionAnswerViewModel>.Instance);
        vm.AttachKumanda();
        await vm.InitFromSessionAsync();
        return vm;
    }

    private void Bas(string seri, string tus) =>
        ((Action<KumandaResponseData>?)typeof(KumandaService).GetField(nameof(KumandaService.TusGeldi),
            BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_kumanda))
        ?.Invoke(new KumandaResponseData { AliciNo = 1, KumandaNo = 2, SeriNo = seri, BasilanTus = tus, BataryaDurumu = 80 });

    private static async Task BekleAsync(Func<bool> kosul)
    {
        for (var i = 0; i < 200 && !kosul(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(kosul());
    }

    private async Task<List<QuestionAnswer>> SatirlarAsync()
    {
        await using var ctx = await _factory.CreateDbContextAsync();
        return await ctx.QuestionAnswers.AsNoTracking().OrderBy(a => a.Id).ToListAsync();
    }

    private static StudentAnswerItem Kutu(QuestionAnswerViewModel vm, string ad) => vm.StudentAnswers.Single(s => s.NameSurname == ad);

    [AvaloniaFact]
    public async Task UcSoru_BasislarKutulariDoldurur_OgretmenSonucIlerletirBitirir_SunucuCevaplariTutar()
    {
        // The server's key is "B"; a lower-case key in the question must still match.
        var vm = await AcAsync(202, 1, () => _session.SelectedTestQuestions[0].Answer = "b");
        var quiz = _session.CurrentQuizId;
        Assert.NotEqual(Guid.Empty, quiz);
        Assert.Equal((3, "1 / 3", true), (vm.TotalStudents, vm.QuestionProgressText, vm.IsQuestionMode));

        Bas("EV000101", "B");
        Bas("EV000102", "A");
        Bas("EV000199", "B");   // nobody's remote
        Bas("EV000101", "C");   // the first answer stands
        Assert.Equal(2, vm.AnsweredCount);
        Assert.Equal(("B", "A", "—"), (Kutu(vm, "Ali Demir").AnswerText, Kutu(vm, "Zeynep Kaya").AnswerText, Kutu(vm, "Mert Çelik").AnswerText));
        Assert.False(Kutu(vm, "Ali Demir").ShowCorrectIcon);   // not revealed before the result

        Bas("EV0000FF", "A");
        await BekleAsync(() => vm.IsResultMode);
        Assert.Equal((1, 1, 1, "%33", "b"), (vm.CorrectCount, vm.WrongCount, vm.EmptyCount, vm.SuccessRateText, vm.CorrectAnswerText));
        Assert.True(Kutu(vm, "Ali Demir").ShowCorrectIcon);
        Assert.True(Kutu(vm, "Zeynep Kaya").ShowWrongIcon);
        var satirlar = await SatirlarAsync();
        Assert.Equal([(1101, "B", false), (1102, "A", false)], satirlar.Select(a => (a.StudentId, a.Answer, a.IsTransferred)));
        Assert.All(satirlar, a => Assert.Equal((quiz, 202, 11, 2021), (a.QuizId, a.TestId, a.ClassroomId, a.QuestionId)));

        Bas("EV0000FF", "A");   // result mode: next question
        await BekleAsync(() => vm.QuestionProgressText == "2 / 3" && vm.IsQuestionMode);
        Assert.Equal(0, vm.AnsweredCount);
        Bas("EV0000FF", "B");   // previous question, then back
        await BekleAsync(() => vm.QuestionProgressText == "1 / 3");
        Bas("EV0000FF", "D");
        await BekleAsync(() => vm.IsResultMode);
        Assert.Empty(await SatirlarAsync());   // the repeated question replaced its rows
        await vm.NextQuestionCommand.ExecuteAsync(null);

        Bas("EV000101", "A");
        Bas("EV000102", "A");
        Bas("EV000103", "D");
        await vm.ShowResultCommand.ExecuteAsync(null);
        Assert.Equal((2, 1, 0, "%67"), (vm.CorrectCount, vm.WrongCount, vm.EmptyCount, vm.SuccessRateText));
        await vm.NextQuestionCommand.ExecuteAsync(null);
        Assert.True(vm.IsLastQuestion);

        Bas("EV000103", "C");
        Bas("EV0000FF", "C");   // finish straight from the question
        await BekleAsync(() => _nav.Gidilen.Count > 0);
        Assert.Equal(["HomeView"], _nav.Gidilen);
        Assert.Equal(Guid.Empty, _session.CurrentQuizId);
        satirlar = await SatirlarAsync();
        Assert.Equal(4, satirlar.Count);
        Assert.All(satirlar, a => Assert.True(a.IsTransferred));
        var sunucuda = (await new QuestionApi(_http).GetSolvedAnswersAsync(SunucuFixture.OkulId)).ReturnData!;
        Assert.Equal(4, sunucuda.Count(r => r.QuizId == quiz));
    }

    [AvaloniaFact]
    public async Task SunucuKapaliysa_CevaplarAktarilmadanKalir_SenkronSonraGonderir()
    {
        var vm = await AcAsync(202, 1);
        Bas("EV000101", "B");
        await _sunucu.DisposeAsync();
        await vm.FinishTestCommand.ExecuteAsync(null);
        Assert.Equal(["HomeView"], _nav.Gidilen);
        Assert.False((await SatirlarAsync()).Single().IsTransferred);

        var api = await GirisAsync();
        var token = new TokenProvider(_factory, NullLogger<TokenProvider>.Instance);
        token.SetToken(_http.DefaultRequestHeaders.Authorization!.Parameter!, DateTime.Now.AddHours(1));
        var senkron = new SenkronService(_factory, new SchoolApi(_http), api, token, _session, NullLogger<SenkronService>.Instance);
        Assert.Equal(1, await senkron.BekleyenleriGonderAsync());
        Assert.True((await SatirlarAsync()).Single().IsTransferred);
    }

    [AvaloniaFact]
    public async Task SunucuReddederse_CevaplarAktarilmadanKalir()
    {
        // A student the server does not know: the post answers 400.
        var vm = await AcAsync(202, 1, () => _session.SelectedStudents[0].Id = 9999);
        Bas("EV000101", "B");
        await vm.FinishTestCommand.ExecuteAsync(null);
        Assert.Equal(["HomeView"], _nav.Gidilen);
        Assert.False((await SatirlarAsync()).Single().IsTransferred);
    }

    [AvaloniaFact]
    public async Task GorselGosterilir_BozukGorselMesajVerir_SesCalinir_VideoVar()
    {
        var vm = await AcAsync(301, 3, () => _session.SelectedTestQuestions[1].ImageUrl = _sunucu.BaseUrl + "media/yok.png");
        Assert.NotNull(vm.QuestionImage);
        Assert.False(vm.IsImageLoadFailed);
        Assert.True(vm.HasVideo);
        Assert.False(vm.HasAudio);

        await vm.ShowResultCommand.ExecuteAsync(null);
        await vm.NextQuestionCommand.ExecuteAsync(null);
        Assert.Null(vm.QuestionImage);
        Assert.True(vm.IsImageLoadFailed);
        Assert.NotEmpty(vm.ErrorMessage);

        await vm.ShowResultCommand.ExecuteAsync(null);
        await vm.NextQuestionCommand.ExecuteAsync(null);
        Assert.False(vm.IsImageLoadFailed);
        Assert.True(vm.HasAudio);
        vm.PlayAudioCommand.Execute(null);
        Assert.Equal(2, _ses.Calinan.Count);
        Assert.All(_ses.Calinan, p => Assert.True(File.Exists(p)));
    }

    public async ValueTask DisposeAsync()
    {
        _kumanda.Dispose();
        try { await _sunucu.DisposeAsync(); } catch { }
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch { }
    }
}
