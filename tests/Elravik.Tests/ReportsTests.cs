using Elravik.App;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.Data.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.Tests;

/// <summary>Raporlar: ReportsViewModel as App.axaml.cs joins it, against the stand-in server.</summary>
public class ReportsTests
{
    /// <summary>
    /// One quiz of test 201 (4 questions: 2011 B, 2012 A, 2013 D, 2014 C) in classroom 3-A, answered locally and sent
    /// by SenkronService: Ali B,A,A (2 correct, 1 wrong), Zeynep C,A (1 correct, 1 wrong), nobody answered 2014.
    /// </summary>
    private static async Task<(SenkronOrtami O, ReportsViewModel Vm, Guid Quiz)> KurAsync()
    {
        var o = await SenkronOrtami.KurAsync(s =>
        {
            s.AddSingleton<INavigationService, NavigationService>();
            s.AddTransient<ReportsViewModel>();
        });
        var okul = await o.GirisAsync();
        await o.Al<SenkronService>().FullPullAsync(okul);
        o.Al<AppSession>().CurrentSetting = new Setting { SchoolId = okul };
        var quiz = Guid.NewGuid();
        var dogrular = new Dictionary<int, string> { [2011] = "B", [2012] = "A", [2013] = "D" };
        await using (var ctx = o.Db())
        {
            foreach (var (ogrenci, soru, cevap) in new[] { (1101, 2011, "B"), (1101, 2012, "A"), (1101, 2013, "A"), (1102, 2011, "C"), (1102, 2012, "A") })
                ctx.QuestionAnswers.Add(new QuestionAnswer
                {
                    QuizId = quiz, TestId = 201, ClassroomId = 11, StudentId = ogrenci, QuestionId = soru, Answer = cevap,
                    CorrectAnswer = dogrular[soru], QuestionAnswerTimeSecond = 4, LocalAnswerTime = DateTime.Now
                });
            await ctx.SaveChangesAsync();
        }
        Assert.Equal(5, await o.Al<SenkronService>().BekleyenleriGonderAsync());
        return (o, o.Al<ReportsViewModel>(), quiz);
    }

    private static void TestIstatistigi(ReportsViewModel vm)
    {
        Assert.True(vm.IsShowingDetail);
        Assert.False(vm.IsShowingList);
        // 5 answers + 3 empty placeholders (Ali 2014, Zeynep 2013 and 2014).
        Assert.Equal(8, vm.DetailItems.Count);
        Assert.Equal(3, vm.DetailItems.Count(d => d.IsEmpty));
        Assert.Equal((4, 3, 2, 3, 37.5), (vm.TestTotalQuestions, vm.TestCorrectCount, vm.TestWrongCount, vm.TestEmptyCount, vm.TestSuccessRate));
        Assert.Contains(vm.DetailItems, d => d.StudentName == "Zeynep Kaya" && d.QuestionId == 2011 && d.Answer == "C" && !d.IsCorrect);
    }

    [Fact]
    public async Task ListeDetayVeSoruIstatistigiSunucudanGelir()
    {
        var (o, vm, quiz) = await KurAsync();
        await using var _ = o;

        await vm.LoadAsync();
        var satir = Assert.Single(vm.ReportList);
        Assert.Equal((quiz, "Toplama Testi 1", "3-A", 2, 5, 4), (satir.QuizId, satir.TestName, satir.ClassroomName, satir.StudentCount, satir.AnswerCount, satir.QuestionCount));
        Assert.Equal("%38", satir.SuccessText); // 3 correct of 2 students × 4 questions

        await vm.ShowDetailCommand.ExecuteAsync(satir);
        TestIstatistigi(vm);
        Assert.StartsWith("15 - 6", vm.DetailItems.First(d => d.QuestionId == 2013).QuestionTitle);

        vm.SelectQuestionCommand.Execute(vm.DetailItems.First(d => d.QuestionId == 2013));
        Assert.Equal((true, 0, 1, 1, 0.0), (vm.HasSelectedQuestion, vm.QuestionCorrectCount, vm.QuestionWrongCount, vm.QuestionEmptyCount, vm.QuestionSuccessRate));
        Assert.All(vm.DetailItems, d => Assert.Equal(d.QuestionId == 2013, d.IsHighlighted));
        vm.SelectQuestionCommand.Execute(vm.DetailItems.First(d => d.QuestionId == 2011));
        Assert.Equal((1, 1, 0, 50.0), (vm.QuestionCorrectCount, vm.QuestionWrongCount, vm.QuestionEmptyCount, vm.QuestionSuccessRate));

        vm.BackToListCommand.Execute(null);
        Assert.True(vm.IsShowingList);
        await vm.YenileCommand.ExecuteAsync(null);
        Assert.Equal(quiz, Assert.Single(vm.ReportList).QuizId);
    }

    [Fact]
    public async Task SunucuKapaliykenDetayYerelCevaplardanKurulur()
    {
        var (o, vm, _) = await KurAsync();
        await using var __ = o;
        await vm.LoadAsync();
        var satir = Assert.Single(vm.ReportList);

        await o.Sunucu.DisposeAsync();
        await vm.ShowDetailCommand.ExecuteAsync(satir);

        TestIstatistigi(vm);
        Assert.Equal("Soru #2013", vm.DetailItems.First(d => d.QuestionId == 2013 && !d.IsEmpty).QuestionTitle);
    }
}
