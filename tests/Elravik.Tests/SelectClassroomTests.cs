using Avalonia.Headless.XUnit;
using Elravik.App;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

/// <summary>
/// The handout and attendance screen of the running program, after a sync with the stand-in, with
/// key presses coming in through a receiver. Seed: 3-A (id 11) = Ali Demir (EV000101), Elif Şahin,
/// Mert Çelik, Zeynep Kaya (EV000102); 3-B holds Can Öztürk (EV000105).
/// </summary>
public class SelectClassroomTests
{
    private static StudentCard Kart(SelectClassroomViewModel vm, string ad) => vm.StudentCards.Single(c => c.NameSurname == ad);

    private static async Task<Student> YerelAsync(int id)
    {
        await using var ctx = TestUygulamasi.Db();
        return await ctx.Students.AsNoTracking().SingleAsync(s => s.Id == id);
    }

    private static async Task<int?> SunucudaSahipAsync(string seri) =>
        (await TestUygulamasi.Al<ISchoolApi>().FindJoystickOwnersAsync(SunucuFixture.OkulId, seri)).SingleOrDefault()?.StudentId;

    /// <summary>Picks 3-A on the screen that is open and waits for its students.</summary>
    private static async Task<SelectClassroomViewModel> SinifSecAsync()
    {
        var vm = (SelectClassroomViewModel)((SelectClassroomView)TestUygulamasi.Ekran!).DataContext!;
        await TestUygulamasi.BekleAsync(() => vm.Classrooms.Count == 2);
        vm.SelectedClassroom = vm.Classrooms.Single(c => c.Name == "3-A");
        await TestUygulamasi.BekleAsync(() => vm.StudentCards.Count == 4);
        return vm;
    }

    /// <summary>Logged in and synced, a receiver plugged in, Home's "KUMANDA DAĞIT" with 3-A chosen.</summary>
    private static async Task<(SelectClassroomViewModel Vm, SeriCift Alici)> DagitimAcAsync()
    {
        await TestUygulamasi.GirisVeSenkronAsync();
        var alici = SeriCift.Bagla();
        TestUygulamasi.Git<HomeView, HomeViewModel>();
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("KUMANDA DAĞIT"));
        return (await SinifSecAsync(), alici);
    }

    /// <summary>Logged in and synced, a receiver plugged in, the test started on "SORU ÇÖZ": attendance for 3-A.</summary>
    internal static async Task<(SelectClassroomViewModel Vm, SeriCift Alici)> YoklamaAcAsync(int testId)
    {
        var (test, alici) = (await TestSelectTests.AcAsync(), SeriCift.Bagla());
        test.SeciliTest = test.Testler.Single(t => t.TestId == testId);
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Oyuna Başla"));
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SelectClassroomView);
        return (await SinifSecAsync(), alici);
    }

    [AvaloniaFact]
    public async Task KumandaDagit_SiradakiVeSeciliOgrenciAlir_KaldirilirGeriAtamaModunuKapatir()
    {
        var (vm, alici) = await DagitimAcAsync();
        using var _ = alici;
        Assert.True(vm.IsAssignMode);
        Assert.True(Kart(vm, "Elif Şahin").IsNextInQueue);
        Assert.Equal((2, 2), (vm.AssignedCount, vm.UnassignedCount));

        // Nobody selected: the head of the queue gets the remote.
        alici.Bas("EV000103", "A", 35);
        await TestUygulamasi.BekleAsync(() => Kart(vm, "Elif Şahin").CurrentJoystickSerial == "EV000103");
        Assert.Equal(35, Kart(vm, "Elif Şahin").BatteryPercent);
        Assert.True(Kart(vm, "Mert Çelik").IsNextInQueue);

        // A selected student gets the next remote instead of the queue head.
        vm.SelectStudentCommand.Execute(Kart(vm, "Zeynep Kaya"));
        alici.Bas("EV000104", "A");
        await TestUygulamasi.BekleAsync(() => Kart(vm, "Zeynep Kaya").CurrentJoystickSerial == "EV000104");
        Assert.Null(Kart(vm, "Mert Çelik").CurrentJoystickSerial);
        Assert.Equal(1104, await SunucudaSahipAsync("EV000103"));
        var zeynep = await YerelAsync(1102);
        Assert.Equal("EV000104", zeynep.JoystickSerialNumber);
        Assert.Equal(DateTime.Today, zeynep.JoystickAssignedDate?.Date);

        // The teacher's remote is nobody's: the queue head still gets the next remote.
        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.LastRemoteStatus == "Öğretmen kumandası");
        alici.Bas("EV000106", "A");
        await TestUygulamasi.BekleAsync(() => vm.LastRemoteStatus.StartsWith('✓'));
        Assert.Equal("EV000106", Kart(vm, "Mert Çelik").CurrentJoystickSerial);

        await vm.RemoveRemoteCommand.ExecuteAsync(Kart(vm, "Elif Şahin"));
        Assert.Null(Kart(vm, "Elif Şahin").CurrentJoystickSerial);
        Assert.Null(await SunucudaSahipAsync("EV000103"));
        Assert.Null((await YerelAsync(1104)).JoystickSerialNumber);

        vm.BackCommand.Execute(null);
        Assert.False(TestUygulamasi.Al<AppSession>().IsKumandaAtamaModu);
        Assert.IsType<HomeView>(TestUygulamasi.Ekran);
    }

    [AvaloniaFact]
    public async Task BaskasininKumandasi_OnaylaninceTasinir()
    {
        var (vm, alici) = await DagitimAcAsync();
        using var _ = alici;

        // EV000105 belongs to Can Öztürk (3-B).
        alici.Bas("EV000105", "A");
        await TestUygulamasi.BekleAsync(() => vm.ShowConfirmDialog);
        Assert.Contains("Can Öztürk", vm.ConfirmMessage);
        Assert.Null(Kart(vm, "Elif Şahin").CurrentJoystickSerial);

        vm.CancelConfirmCommand.Execute(null);
        Assert.Equal(1201, await SunucudaSahipAsync("EV000105"));

        alici.Bas("EV000105", "A");
        await TestUygulamasi.BekleAsync(() => vm.ShowConfirmDialog);
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("EV000105", Kart(vm, "Elif Şahin").CurrentJoystickSerial);
        Assert.Equal(1104, await SunucudaSahipAsync("EV000105"));
        Assert.Null((await YerelAsync(1201)).JoystickSerialNumber);
    }

    [AvaloniaFact]
    public async Task Yoklama_BasanBurada_GelmediSayilir_TamamlaTesteGider_TekrarAcinca_Sorar()
    {
        var (vm, alici) = await YoklamaAcAsync(202);
        using var _ = alici;
        Assert.False(vm.IsAssignMode);
        Assert.Equal((0, 4, 4, 2), (vm.PresentCount, vm.PendingCount, vm.TotalCount, vm.NoRemoteCount));

        alici.Bas("EV000101", "A");
        await TestUygulamasi.BekleAsync(() => Kart(vm, "Ali Demir").IsHere);
        Kart(vm, "Mert Çelik").ToggleAbsentCommand.Execute(null);
        await TestUygulamasi.BekleAsync(() => vm.AbsentCount == 1);
        Assert.Equal(DateTime.Today, (await YerelAsync(1103)).AbsentDate);
        Assert.Equal((1, 2, 1, 1), (vm.PresentCount, vm.PendingCount, vm.AbsentCount, vm.NoRemoteCount));
        Assert.True(vm.HasAbsent);

        // Students still pending: Tamamla asks first.
        await vm.CompleteCommand.ExecuteAsync(null);
        Assert.True(vm.ShowConfirmDialog);
        Assert.IsType<SelectClassroomView>(TestUygulamasi.Ekran);
        await vm.ConfirmCommand.ExecuteAsync(null);
        Assert.IsType<QuestionAnswerView>(TestUygulamasi.Ekran);
        var session = TestUygulamasi.Al<AppSession>();
        Assert.Equal(11, session.SelectedClassroom?.Id);
        Assert.Equal([1101], session.SelectedStudents.Select(s => s.Id));

        // Same classroom again in this session: offers retake / continue.
        var (_, vm2) = TestUygulamasi.Git<SelectClassroomView, SelectClassroomViewModel>();
        await TestUygulamasi.BekleAsync(() => vm2.ShowExistingAttendanceDialog);
        Assert.True(Kart(vm2, "Mert Çelik").IsAbsent);
        vm2.ContinueAttendanceCommand.Execute(null);
        Assert.Equal((1, 2), (vm2.PresentCount, vm2.PendingCount));
        vm2.RetakeAttendanceCommand.Execute(null);
        Assert.Equal(0, vm2.PresentCount);
    }
}
