/*
 * Runs whole quizzes on the live question screen. AcAsync starts a test through the attendance
 * screen, marks Ali and Zeynep present by their presses and confirms; the tests then press student
 * keys and the teacher remote EV0000FF through one SeriCift. As the checks below show, the
 * teacher's A shows the result and, from the result, moves on; B goes back; D shows the result
 * and, from the result, moves on; C finishes to Home. Answer rows are read straight from the local
 * database to follow when they are written, replaced and marked transferred, and the server's copy
 * is read back through IQuestionApi.
 */
using Avalonia.Headless.XUnit;
using Elravik.App;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

/// <summary>
/// The live test screen of the running program, started as a teacher starts it (test selection,
/// attendance, "Tamamla"), with Ali (EV000101) and Zeynep (EV000102) present and the presses coming
/// in through a receiver. Seed tests: 202 (B, A, C), 301 (B img, A, B sound; video). Teacher remote EV0000FF.
/// </summary>
public class QuestionAnswerTests
{
    private static AppSession Session => TestUygulamasi.Al<AppSession>();

    /// <param name="oncesi">Changes the started test in the session before the screen reads it.</param>
    private static async Task<(QuestionAnswerViewModel Vm, SeriCift Alici)> AcAsync(int testId, Action? oncesi = null)
    {
        var (yoklama, alici) = await SelectClassroomTests.YoklamaAcAsync(testId);
        oncesi?.Invoke();
        alici.Bas("EV000101", "A");
        alici.Bas("EV000102", "A");
        // Waits until both presses count as present before completing.
        await TestUygulamasi.BekleAsync(() => yoklama.PresentCount == 2);
        // Two of the classroom's four students are still pending, so Complete only opens a
        // confirmation and Confirm is what starts the quiz.
        await yoklama.CompleteCommand.ExecuteAsync(null);
        await yoklama.ConfirmCommand.ExecuteAsync(null);
        var vm = (QuestionAnswerViewModel)Assert.IsType<QuestionAnswerView>(TestUygulamasi.Ekran).DataContext!;
        // Only the two present students take part.
        await TestUygulamasi.BekleAsync(() => vm.TotalStudents == 2 && vm.IsQuestionMode);
        return (vm, alici);
    }

    /// <summary>
    /// A fresh untracked context ordered by Id, so rows come back in the order they were saved.
    /// </summary>
    private static async Task<List<QuestionAnswer>> SatirlarAsync()
    {
        await using var ctx = TestUygulamasi.Db();
        return await ctx.QuestionAnswers.AsNoTracking().OrderBy(a => a.Id).ToListAsync();
    }

    /// <summary>
    /// Single throws unless exactly one box has that name.
    /// </summary>
    private static StudentAnswerItem Kutu(QuestionAnswerViewModel vm, string ad) => vm.StudentAnswers.Single(s => s.NameSurname == ad);

    [AvaloniaFact]
    public async Task UcSoru_BasislarKutulariDoldurur_OgretmenSonucIlerletirBitirir_SunucuCevaplariTutar()
    {
        // The server's key is "B"; a lower-case key in the question must still match.
        var (vm, alici) = await AcAsync(202, () => Session.SelectedTestQuestions[0].Answer = "b");
        using var _ = alici;
        var quiz = Session.CurrentQuizId;
        // Starting the test gives the session a quiz id, which every saved row must carry.
        Assert.NotEqual(Guid.Empty, quiz);
        Assert.Equal("1 / 3", vm.QuestionProgressText);

        alici.Bas("EV000101", "B");
        alici.Bas("EV000199", "B");   // nobody's remote
        alici.Bas("EV000101", "C");   // the first answer stands
        alici.Bas("EV000102", "a");
        // Waits for two answers; the unknown remote and Ali's second press do not raise the count.
        await TestUygulamasi.BekleAsync(() => vm.AnsweredCount == 2);
        Assert.Equal(("B", "A"), (Kutu(vm, "Ali Demir").AnswerText, Kutu(vm, "Zeynep Kaya").AnswerText));
        Assert.False(Kutu(vm, "Ali Demir").ShowCorrectIcon);   // not revealed before the result

        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.IsResultMode);
        // Ali's B matches the lowered key b, while Zeynep's a, stored as A, does not. That is 1
        // right of 2 students, or %50, and the key is shown as it was set.
        Assert.Equal((1, 1, 0, "%50", "b"), (vm.CorrectCount, vm.WrongCount, vm.EmptyCount, vm.SuccessRateText, vm.CorrectAnswerText));
        Assert.True(Kutu(vm, "Ali Demir").ShowCorrectIcon);
        Assert.True(Kutu(vm, "Zeynep Kaya").ShowWrongIcon);
        var satirlar = await SatirlarAsync();
        // Rows are saved when the result is shown, and are not yet transferred.
        Assert.Equal([(1101, "B", false), (1102, "A", false)], satirlar.Select(a => (a.StudentId, a.Answer, a.IsTransferred)));
        // 2021 is the first question of test 202; classroom 11 is 3-A.
        Assert.All(satirlar, a => Assert.Equal((quiz, 202, 11, 2021), (a.QuizId, a.TestId, a.ClassroomId, a.QuestionId)));

        alici.Bas("EV0000FF", "A");   // result mode: next question
        await TestUygulamasi.BekleAsync(() => vm.QuestionProgressText == "2 / 3" && vm.IsQuestionMode);
        Assert.Equal(0, vm.AnsweredCount);
        alici.Bas("EV0000FF", "B");   // previous question, then its result with nobody answering
        await TestUygulamasi.BekleAsync(() => vm.QuestionProgressText == "1 / 3");
        // In question mode, D shows the result with nobody answering.
        alici.Bas("EV0000FF", "D");
        await TestUygulamasi.BekleAsync(() => vm.IsResultMode);
        Assert.Empty(await SatirlarAsync());   // the repeated question replaced its rows

        alici.Bas("EV0000FF", "D");
        await TestUygulamasi.BekleAsync(() => vm.QuestionProgressText == "2 / 3" && vm.IsQuestionMode);
        alici.Bas("EV000101", "A");
        await TestUygulamasi.BekleAsync(() => vm.AnsweredCount == 1);
        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.IsResultMode);
        // Ali's A is right for question 2 and Zeynep gave nothing: 1 correct, 0 wrong, 1 empty,
        // which is still %50 of the two.
        Assert.Equal((1, 0, 1, "%50"), (vm.CorrectCount, vm.WrongCount, vm.EmptyCount, vm.SuccessRateText));
        alici.Bas("EV0000FF", "A");
        // From the result, A moves to question 3, the last.
        await TestUygulamasi.BekleAsync(() => vm.IsLastQuestion && vm.IsQuestionMode);

        alici.Bas("EV000102", "C");
        await TestUygulamasi.BekleAsync(() => vm.AnsweredCount == 1);
        alici.Bas("EV0000FF", "C");   // finish straight from the question
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is HomeView);
        // Finishing clears the session's quiz id.
        Assert.Equal(Guid.Empty, Session.CurrentQuizId);
        satirlar = await SatirlarAsync();
        // Question 1's rows were removed when it was shown again unanswered, and a student who did
        // not answer gets no row. Only Ali's 2022 and Zeynep's 2023 remain, the latter saved by
        // finishing straight from the question.
        Assert.Equal([(1101, 2022), (1102, 2023)], satirlar.Select(a => (a.StudentId, a.QuestionId)));
        // Every row is marked transferred once finishing has sent it.
        Assert.All(satirlar, a => Assert.True(a.IsTransferred));
        var sunucuda = (await TestUygulamasi.Al<IQuestionApi>().GetSolvedAnswersAsync(SunucuFixture.OkulId)).ReturnData!;
        // The server holds exactly the two answers of this quiz.
        Assert.Equal(2, sunucuda.Count(r => r.QuizId == quiz));
    }

    [AvaloniaFact]
    public async Task SunucuKapaliysa_CevaplarAktarilmadanKalir()
    {
        var (vm, alici) = await AcAsync(202);
        using var _ = alici;
        alici.Bas("EV000101", "B");
        await TestUygulamasi.BekleAsync(() => vm.AnsweredCount == 1);
        // The server is shut after Ali's answer, so the send made on finishing cannot reach it.
        await TestUygulamasi.Sunucu.DisposeAsync();

        alici.Bas("EV0000FF", "C");

        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is HomeView);
        // The screen still returns Home, and the one local row stays untransferred.
        Assert.False((await SatirlarAsync()).Single().IsTransferred);
    }

    [AvaloniaFact]
    public async Task SunucuReddederse_CevaplarAktarilmadanKalir()
    {
        // A question the server does not know: the post answers 400.
        var (vm, alici) = await AcAsync(202, () => Session.SelectedTestQuestions[0].Id = 9999);
        using var _ = alici;
        alici.Bas("EV000101", "B");
        await TestUygulamasi.BekleAsync(() => vm.AnsweredCount == 1);

        alici.Bas("EV0000FF", "C");

        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is HomeView);
        // The refused post leaves the row untransferred, the same as a closed server does.
        Assert.False((await SatirlarAsync()).Single().IsTransferred);
    }

    [AvaloniaFact]
    public async Task GorselGosterilir_BozukGorselMesajVerir_SesVideoVar()
    {
        // Index 1 is the second question; its image URL is pointed at a file the server does not
        // have.
        var (vm, alici) = await AcAsync(301, () => Session.SelectedTestQuestions[1].ImageUrl = TestUygulamasi.Sunucu.BaseUrl + "media/yok.png");
        using var _ = alici;
        // Question 1 has an image and a video but no sound.
        await TestUygulamasi.BekleAsync(() => vm.QuestionImage is not null);
        Assert.False(vm.IsImageLoadFailed);
        Assert.True(vm.HasVideo);
        Assert.False(vm.HasAudio);

        // Each pair of teacher A presses shows the result and then moves to the next question.
        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.IsResultMode);
        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.IsImageLoadFailed);
        // The failed load leaves no picture and sets the failure flag.
        Assert.Null(vm.QuestionImage);
        Assert.True(TestUygulamasi.Gorunur(vm.ErrorMessage));   // the failure panel is shown

        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.IsResultMode);
        alici.Bas("EV0000FF", "A");
        await TestUygulamasi.BekleAsync(() => vm.HasAudio);
        // The third question has sound, and the failure flag from question 2 has been cleared.
        Assert.False(vm.IsImageLoadFailed);
    }
}
