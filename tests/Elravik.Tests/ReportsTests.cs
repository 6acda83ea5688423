/*
 * Checks the reports screen. AcAsync logs in and syncs, saves five answers of one quiz locally,
 * sends them with SenkronService, opens the report list from Home and clicks its one row to load
 * the per-student detail. One test then clicks detail grid rows to check per-question counts and
 * highlighting, and refreshes the list. The other shuts the server before the row click, so the
 * detail has to be built from the local answers.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;

namespace Elravik.Tests;

/// <summary>Raporlar on the running program, against the stand-in server.</summary>
public class ReportsTests
{
    /// <summary>
    /// One quiz of test 201 (4 questions: 2011 B, 2012 A, 2013 D, 2014 C) in classroom 3-A, answered locally and sent
    /// by SenkronService: Ali B,A,A (2 correct, 1 wrong), Zeynep C,A (1 correct, 1 wrong), nobody answered 2014.
    /// Then Home's "RAPORLAR" and a click on the report's row.
    /// </summary>
    private static async Task<(ReportsView View, ReportsViewModel Vm, Guid Quiz)> AcAsync(bool sunucuKapanir = false)
    {
        await TestUygulamasi.GirisVeSenkronAsync();
        var quiz = Guid.NewGuid();
        // Keys are given only for answered questions; nobody answered 2014, so it needs none.
        var dogrular = new Dictionary<int, string> { [2011] = "B", [2012] = "A", [2013] = "D" };
        await using (var ctx = TestUygulamasi.Db())
        {
            foreach (var (ogrenci, soru, cevap) in new[] { (1101, 2011, "B"), (1101, 2012, "A"), (1101, 2013, "A"), (1102, 2011, "C"), (1102, 2012, "A") })
                ctx.QuestionAnswers.Add(new QuestionAnswer
                {
                    QuizId = quiz, TestId = 201, ClassroomId = 11, StudentId = ogrenci, QuestionId = soru, Answer = cevap,
                    CorrectAnswer = dogrular[soru], QuestionAnswerTimeSecond = 4, LocalAnswerTime = DateTime.Now
                });
            await ctx.SaveChangesAsync();
        }
        // All five saved rows are pending, so the send reports 5.
        Assert.Equal(5, await TestUygulamasi.Al<SenkronService>().BekleyenleriGonderAsync());

        TestUygulamasi.Git<HomeView, HomeViewModel>();
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("RAPORLAR"));
        var view = Assert.IsType<ReportsView>(TestUygulamasi.Ekran);
        var vm = (ReportsViewModel)view.DataContext!;
        await TestUygulamasi.BekleAsync(() => vm.ReportList.Count == 1);
        var satir = vm.ReportList[0];
        // Five answers from two students over a four-question test.
        Assert.Equal((quiz, "Toplama Testi 1", "3-A", 2, 5, 4), (satir.QuizId, satir.TestName, satir.ClassroomName, satir.StudentCount, satir.AnswerCount, satir.QuestionCount));
        Assert.Equal("%38", satir.SuccessText); // 3 correct of 2 students × 4 questions

        // Closed only after the list has loaded, so the detail load alone meets the closed server.
        if (sunucuKapanir) await TestUygulamasi.Sunucu.DisposeAsync();
        // The report row is the one button with the class rapor-satir.
        TestUygulamasi.Tikla(view.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("rapor-satir")));
        await TestUygulamasi.BekleAsync(() => vm.IsShowingDetail && vm.DetailItems.Count > 0);

        Assert.False(vm.IsShowingList);
        // 5 answers + 3 empty placeholders (Ali 2014, Zeynep 2013 and 2014).
        Assert.Equal(8, vm.DetailItems.Count);
        Assert.Equal(3, vm.DetailItems.Count(d => d.IsEmpty));
        // The 3 correct are Ali's 2011 and 2012 and Zeynep's 2012; the 2 wrong are Ali's 2013 and
        // Zeynep's 2011; 3 of 8 gives 37.5.
        Assert.Equal((4, 3, 2, 3, 37.5), (vm.TestTotalQuestions, vm.TestCorrectCount, vm.TestWrongCount, vm.TestEmptyCount, vm.TestSuccessRate));
        Assert.Contains(vm.DetailItems, d => d.StudentName == "Zeynep Kaya" && d.QuestionId == 2011 && d.Answer == "C" && !d.IsCorrect);
        return (view, vm, quiz);
    }

    /// <summary>A click on the detail grid's row of that item; gives the row.</summary>
    private static DataGridRow SatiraTikla(ReportsView view, ReportDetailItem item)
    {
        var grid = view.FindControl<DataGrid>("DetailGrid")!;
        // The grid creates rows only for items in view, so the item is scrolled to and laid out
        // before its row is looked up by DataContext.
        grid.ScrollIntoView(item, null);
        grid.UpdateLayout();
        var satir = grid.GetVisualDescendants().OfType<DataGridRow>().First(r => r.DataContext == item);
        TestUygulamasi.Tikla(satir);
        return satir;
    }

    [AvaloniaFact]
    public async Task ListeDetayVeSoruIstatistigiSunucudanGelir()
    {
        var (view, vm, quiz) = await AcAsync();
        // With the server up, the title starts with the server's question text.
        Assert.StartsWith("15 - 6", vm.DetailItems.First(d => d.QuestionId == 2013).QuestionTitle);

        var satir = SatiraTikla(view, vm.DetailItems.First(d => d.QuestionId == 2013));
        // Ali's A against D: the status column says so.
        Assert.Contains(satir.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Yanlış");
        // For question 2013, Ali is wrong and Zeynep is empty, so 0 right and 0.0 percent.
        Assert.Equal((true, 0, 1, 1, 0.0), (vm.HasSelectedQuestion, vm.QuestionCorrectCount, vm.QuestionWrongCount, vm.QuestionEmptyCount, vm.QuestionSuccessRate));
        // Only the rows of the clicked question are highlighted.
        Assert.All(vm.DetailItems, d => Assert.Equal(d.QuestionId == 2013, d.IsHighlighted));
        SatiraTikla(view, vm.DetailItems.First(d => d.QuestionId == 2011));
        // For question 2011, Ali's B is right and Zeynep's C is wrong: 1 of 2, 50 percent.
        Assert.Equal((1, 1, 0, 50.0), (vm.QuestionCorrectCount, vm.QuestionWrongCount, vm.QuestionEmptyCount, vm.QuestionSuccessRate));

        vm.BackToListCommand.Execute(null);
        Assert.True(vm.IsShowingList);
        // Refreshing still finds just this quiz.
        await vm.YenileCommand.ExecuteAsync(null);
        Assert.Equal(quiz, Assert.Single(vm.ReportList).QuizId);
    }

    [AvaloniaFact]
    public async Task SunucuKapaliykenDetayYerelCevaplardanKurulur()
    {
        var (_, vm, _) = await AcAsync(sunucuKapanir: true);
        // Without the server, the title falls back to the question id.
        Assert.Equal("Soru #2013", vm.DetailItems.First(d => d.QuestionId == 2013 && !d.IsEmpty).QuestionTitle);
    }
}
