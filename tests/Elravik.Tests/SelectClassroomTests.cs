using System.Net.Http.Headers;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elravik.Tests;

/// <summary>
/// SelectClassroomViewModel against the stand-in server (SchoolApi) and a local SQLite db filled
/// from the server as the sync does. Seed: 3-A (id 11) = Ali Demir (EV000101), Elif Şahin,
/// Mert Çelik, Zeynep Kaya (EV000102); 3-B holds Can Öztürk (EV000105).
/// </summary>
public class SelectClassroomTests : IAsyncDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("elravik-yoklama-").FullName;
    private SunucuFixture? _sunucu;
    private IDbContextFactory<ElravikDbContext> _factory = null!;
    private SchoolApi _api = null!;
    private readonly AppSession _session = new() { TeacherJoystickSerial = "EV0000FF" };
    private readonly KayitNav _nav = new();

    private sealed class KayitNav : INavigationService
    {
        public List<string> Gidilen { get; } = new();
        public void NavigateTo<TView>() where TView : Avalonia.Controls.Control => Gidilen.Add(typeof(TView).Name);
        public void GoBack() => Gidilen.Add("Geri");
        public event Action<Avalonia.Controls.Control>? Navigated { add { } remove { } }
    }

    private async Task<SelectClassroomViewModel> HazirlaAsync()
    {
        _sunucu = await SunucuFixture.BaslatAsync();
        var http = new HttpClient { BaseAddress = new Uri(_sunucu.BaseUrl) };
        var giris = await new AuthApi(http).LoginAsync(SunucuFixture.Telefon, SunucuFixture.Sifre);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", giris.ReturnData!.Token);
        _api = new SchoolApi(http);
        _session.CurrentSetting = new Setting { SchoolId = SunucuFixture.OkulId, Token = giris.ReturnData.Token };

        _factory = new PooledDbContextFactory<ElravikDbContext>(new DbContextOptionsBuilder<ElravikDbContext>()
            .UseSqlite($"Data Source={Path.Combine(_klasor, "elravik.db")}").Options);
        await using (var ctx = await _factory.CreateDbContextAsync())
        {
            await DatabaseInitializer.InitializeAsync(ctx);
            ctx.Classrooms.AddRange((await _api.GetClassroomsAsync(SunucuFixture.OkulId)).ReturnData!);
            var ogrenciler = (await _api.GetStudentsAsync(SunucuFixture.OkulId)).ReturnData!;
            ogrenciler.ForEach(o => { o.ImageUrl = null; o.JoystickAssignedDate = o.JoystickSerialNumber is null ? null : DateTime.Now; });
            ctx.Students.AddRange(ogrenciler);
            await ctx.SaveChangesAsync();
        }
        return YeniVm();
    }

    private SelectClassroomViewModel YeniVm()
    {
        var media = new MediaCacheService(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            NullLogger<MediaCacheService>.Instance);
        return new SelectClassroomViewModel(_factory, _session, _nav, _api, media, NullLogger<SelectClassroomViewModel>.Instance);
    }

    private static async Task BekleAsync(Func<bool> kosul)
    {
        for (var i = 0; i < 200 && !kosul(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(kosul());
    }

    private static async Task SinifSecAsync(SelectClassroomViewModel vm, string ad)
    {
        vm.SelectedClassroom = vm.Classrooms.Single(c => c.Name == ad);
        await BekleAsync(() => vm.StudentCards.Count > 0);
    }

    private static KumandaResponseData Bas(string seri, string tus = "A", int pil = 80) =>
        new() { AliciNo = 1, KumandaNo = 3, SeriNo = seri, BasilanTus = tus, BataryaDurumu = pil };

    private static StudentCard Kart(SelectClassroomViewModel vm, string ad) => vm.StudentCards.Single(c => c.NameSurname == ad);

    private async Task<Student> YerelAsync(int id)
    {
        await using var ctx = await _factory.CreateDbContextAsync();
        return await ctx.Students.AsNoTracking().SingleAsync(s => s.Id == id);
    }

    private async Task<int?> SunucudaSahipAsync(string seri) =>
        (await _api.FindJoystickOwnersAsync(SunucuFixture.OkulId, seri)).SingleOrDefault()?.StudentId;

    [AvaloniaFact]
    public async Task KumandaDagit_SiradakiVeSeciliOgrenciAlir_KaldirilirGeriAtamaModunuKapatir()
    {
        var vm = await HazirlaAsync();
        _session.IsKumandaAtamaModu = true;
        await vm.LoadClassroomsAsync();
        await SinifSecAsync(vm, "3-A");
        Assert.True(vm.IsAssignMode);
        Assert.True(Kart(vm, "Elif Şahin").IsNextInQueue);
        Assert.Equal((2, 2), (vm.AssignedCount, vm.UnassignedCount));

        // Nobody selected: the head of the queue gets the remote.
        vm.OnKumandaTusGeldi(Bas("EV000103", pil: 35));
        await BekleAsync(() => Kart(vm, "Elif Şahin").CurrentJoystickSerial == "EV000103");
        Assert.Equal(35, Kart(vm, "Elif Şahin").BatteryPercent);
        Assert.True(Kart(vm, "Mert Çelik").IsNextInQueue);

        // A selected student gets the next remote instead of the queue head.
        vm.SelectStudentCommand.Execute(Kart(vm, "Zeynep Kaya"));
        vm.OnKumandaTusGeldi(Bas("EV000104"));
        await BekleAsync(() => Kart(vm, "Zeynep Kaya").CurrentJoystickSerial == "EV000104");
        Assert.Null(Kart(vm, "Mert Çelik").CurrentJoystickSerial);
        Assert.Equal(1104, await SunucudaSahipAsync("EV000103"));
        var zeynep = await YerelAsync(1102);
        Assert.Equal("EV000104", zeynep.JoystickSerialNumber);
        Assert.Equal(DateTime.Today, zeynep.JoystickAssignedDate?.Date);

        // The teacher's remote is nobody's.
        vm.OnKumandaTusGeldi(Bas("EV0000FF"));
        Assert.Equal("Öğretmen kumandası", vm.LastRemoteStatus);
        Assert.Null(Kart(vm, "Mert Çelik").CurrentJoystickSerial);

        await vm.RemoveRemoteCommand.ExecuteAsync(Kart(vm, "Elif Şahin"));
        Assert.Null(Kart(vm, "Elif Şahin").CurrentJoystickSerial);
        Assert.Null(await SunucudaSahipAsync("EV000103"));
        Assert.Null((await YerelAsync(1104)).JoystickSerialNumber);

        vm.BackCommand.Execute(null);
        Assert.False(_session.IsKumandaAtamaModu);
        Assert.Equal(["HomeView"], _nav.Gidilen);
        await vm.LoadClassroomsAsync();
        Assert.False(vm.IsAssignMode);
    }

    [AvaloniaFact]
    public async Task BaskasininKumandasi_OnaylaninceTasinir()
    {
        var vm = await HazirlaAsync();
        _session.IsKumandaAtamaModu = true;
        await vm.LoadClassroomsAsync();
        await SinifSecAsync(vm, "3-A");

        // EV000105 belongs to Can Öztürk (3-B).
        vm.OnKumandaTusGeldi(Bas("EV000105"));
        await BekleAsync(() => vm.ShowConfirmDialog);
        Assert.Contains("Can Öztürk", vm.ConfirmMessage);
        Assert.Null(Kart(vm, "Elif Şahin").CurrentJoystickSerial);

        vm.CancelConfirmCommand.Execute(null);
        Assert.Equal(1201, await SunucudaSahipAsync("EV000105"));

        vm.OnKumandaTusGeldi(Bas("EV000105"));
        await BekleAsync(() => vm.ShowConfirmDialog);
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("EV000105", Kart(vm, "Elif Şahin").CurrentJoystickSerial);
        Assert.Equal(1104, await SunucudaSahipAsync("EV000105"));
        Assert.Null((await YerelAsync(1201)).JoystickSerialNumber);
    }

    [AvaloniaFact]
    public async Task Yoklama_BasanBurada_GelmediSayilir_TamamlaTesteGider_TekrarAcinca_Sorar()
    {
        var vm = await HazirlaAsync();
        _session.PostYoklamaFlow = PostYoklamaFlow.StartTest;
        await vm.LoadClassroomsAsync();
        await SinifSecAsync(vm, "3-A");
        Assert.False(vm.IsAssignMode);
        Assert.Equal((0, 4, 4, 2), (vm.PresentCount, vm.PendingCount, vm.TotalCount, vm.NoRemoteCount));

        vm.OnKumandaTusGeldi(Bas("EV000101"));
        Assert.True(Kart(vm, "Ali Demir").IsHere);
        Kart(vm, "Mert Çelik").ToggleAbsentCommand.Execute(null);
        await BekleAsync(() => vm.AbsentCount == 1);
        Assert.Equal(DateTime.Today, (await YerelAsync(1103)).AbsentDate);
        Assert.Equal((1, 2, 1, 1), (vm.PresentCount, vm.PendingCount, vm.AbsentCount, vm.NoRemoteCount));
        Assert.True(vm.HasAbsent);

        // Students still pending: Tamamla asks first.
        await vm.CompleteCommand.ExecuteAsync(null);
        Assert.True(vm.ShowConfirmDialog);
        Assert.Empty(_nav.Gidilen);
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(["QuestionAnswerView"], _nav.Gidilen);
        Assert.Equal(11, _session.SelectedClassroom?.Id);
        Assert.Equal([1101], _session.SelectedStudents.Select(s => s.Id));
        Assert.Contains(11, _session.YoklamaAlinanSiniflarBuOturum);

        // Same classroom again in this session: offers retake / continue.
        var vm2 = YeniVm();
        await vm2.LoadClassroomsAsync();
        Assert.True(vm2.ShowExistingAttendanceDialog);
        Assert.True(Kart(vm2, "Mert Çelik").IsAbsent);
        vm2.ContinueAttendanceCommand.Execute(null);
        Assert.Equal((1, 2), (vm2.PresentCount, vm2.PendingCount));
        vm2.RetakeAttendanceCommand.Execute(null);
        Assert.Equal(0, vm2.PresentCount);
    }

    public async ValueTask DisposeAsync()
    {
        if (_sunucu is not null) await _sunucu.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch { }
    }
}
