/*
 * Tests the sync paths of the running program. Home's "Verileri Eşitle" pulls classrooms,
 * students, joysticks, categories and the test cache into the local database, dropping local rows
 * the server lacks but keeping local absence and assignment dates. FullPullAsync must throw on a
 * cancelled token or an unreachable server without recording a sync time. Pending answers are sent
 * only once logged in, and are marked transferred only when the server accepts them.
 */
using Avalonia.Headless.XUnit;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

/// <summary>The pull into the local database and the background answer sender of the running program.</summary>
public class SenkronTests
{
    [AvaloniaFact]
    public async Task AnaSayfaEsitleSunucuVerisiniYazarYerelIsaretleriKorur()
    {
        await TestUygulamasi.AcAsync();
        await TestUygulamasi.GirisAsync();
        // A fixed time today, so the kept dates compare exactly.
        var bugun = DateTime.Today.AddHours(9);
        await using (var ctx = TestUygulamasi.Db())
        {
            // Classroom 99 and student 9999 exist only locally; Ali gets a stale name but local
            // absence and assignment marks.
            ctx.Classrooms.Add(new Classroom { Id = 99, SchoolId = SunucuFixture.OkulId, Name = "eski" });
            ctx.Students.AddRange(
                new Student { Id = 1101, ClassroomId = 11, NameSurname = "eski ad", AbsentDate = bugun, JoystickAssignedDate = bugun },
                new Student { Id = 9999, ClassroomId = 99, NameSurname = "sunucuda yok" });
            await ctx.SaveChangesAsync();
        }
        var (_, home) = TestUygulamasi.Git<HomeView, HomeViewModel>();
        Assert.Equal("Kurum: Elravik Deneme İlkokulu", home.KurumText);
        Assert.False(home.SenkronYapildi);

        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Verileri Eşitle"));
        await TestUygulamasi.BekleAsync(() => home.SenkronYapildi);

        Assert.StartsWith("Son senkron: ", home.SenkronText);
        await using (var ctx = TestUygulamasi.Db())
        {
            // Classroom 99 is gone after the pull, and so is student 9999, which leaves the 7
            // server students.
            Assert.Equal([11, 12], await ctx.Classrooms.OrderBy(c => c.Id).Select(c => c.Id).ToListAsync());
            Assert.Equal(7, await ctx.Students.CountAsync());
            Assert.Equal(7, await ctx.Joysticks.CountAsync());
            Assert.Equal(4, await ctx.Categories.CountAsync());
            var ali = await ctx.Students.SingleAsync(s => s.Id == 1101);
            // The server's name and serial replace Ali's, while both local dates survive.
            Assert.Equal(("Ali Demir", "EV000101", bugun, bugun), (ali.NameSurname, ali.JoystickSerialNumber, ali.AbsentDate, ali.JoystickAssignedDate));
        }
        // Order makes the check independent of the order in the cache file.
        Assert.Equal([201, 202, 301, 401], (await TestCacheDosyasi.OkuAsync()).Select(t => t.Id).Order());
    }

    [AvaloniaFact]
    public async Task PullHatadaVeIptaldeFirlatir()
    {
        await TestUygulamasi.AcAsync();
        await TestUygulamasi.GirisAsync();
        var senkron = TestUygulamasi.Al<SenkronService>();
        // ThrowsAny also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => senkron.FullPullAsync(SunucuFixture.OkulId, new CancellationToken(true)));
        await TestUygulamasi.Sunucu.DisposeAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => senkron.FullPullAsync(SunucuFixture.OkulId));
        // Neither failed pull recorded a sync time.
        Assert.Null(TestUygulamasi.Al<AppSession>().LastSyncAt);
    }

    [AvaloniaFact]
    public async Task CevaplarArkaPlandaGonderilirYalnizcaSunucuKabulEdinceAktarilir()
    {
        await TestUygulamasi.AcAsync();
        var senkron = TestUygulamasi.Al<SenkronService>();
        // Each answer gets its own quiz id.
        QuestionAnswer Cevap(int ogrenci) => new() { QuizId = Guid.NewGuid(), TestId = 201, ClassroomId = 11, StudentId = ogrenci, QuestionId = 2011, Answer = "B", LocalAnswerTime = DateTime.Now };
        List<bool> Aktarilanlar()
        {
            using var ctx = TestUygulamasi.Db();
            return ctx.QuestionAnswers.OrderBy(a => a.Id).Select(a => a.IsTransferred).ToList();
        }
        await using (var ctx = TestUygulamasi.Db()) { ctx.QuestionAnswers.Add(Cevap(1101)); await ctx.SaveChangesAsync(); }

        Assert.Equal(0, await senkron.BekleyenleriGonderAsync()); // no token: nothing is sent
        await TestUygulamasi.GirisAsync();
        // The sender the host runs sends it on its next round (every 30 s).
        await TestUygulamasi.BekleAsync(() => Aktarilanlar()[0], 45);

        await using (var ctx = TestUygulamasi.Db()) { ctx.QuestionAnswers.Add(Cevap(424242)); await ctx.SaveChangesAsync(); }
        Assert.Equal(0, await senkron.BekleyenleriGonderAsync()); // server refuses the unknown student
        // In Id order: the first row has been sent, and the refused one stays untransferred.
        Assert.Equal([true, false], Aktarilanlar());
    }
}
