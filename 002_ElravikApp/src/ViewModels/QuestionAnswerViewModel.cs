/*
 * Runs a live quiz on the selected students and their remotes. InitFromSessionAsync builds one
 * StudentAnswerItem per selected student plus a map from remote serial to that row, then shows the
 * first question. Remote presses arrive through KumandaService.TusGeldi, are moved to the UI
 * thread in OnTusGeldi and handled in IsleAsync. There the teacher's serial steers navigation, and
 * any other mapped serial records one answer. ShowResultAsync tallies the rows and writes them to
 * the local database. FinishTestAsync posts the quiz's untransferred rows and clears
 * CurrentQuizId. The handler stays subscribed from AttachKumanda until DetachKumanda.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.Views;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.App.ViewModels;

/// <summary>
/// Canlı test ekranı: soruyu gösterir, öğrenci kumandalarından cevap toplar, öğretmen kumandasıyla
/// ilerler; cevapları yerel DB'ye yazar ve test bitince sunucuya yollar.
/// </summary>
public partial class QuestionAnswerViewModel : ViewModelBase
{
    private readonly KumandaService _kumanda;
    private readonly AppSession _session;
    private readonly IDbContextFactory<ElravikDbContext> _dbFactory;
    private readonly IQuestionApi _questionApi;
    private readonly IAudioPlayer _audio;
    private readonly MediaCacheService _media;
    private readonly INavigationService _nav;
    private readonly ILogger<QuestionAnswerViewModel> _logger;

    /// <summary>
    /// Copied from the session in InitFromSessionAsync; _index points into this list and Current
    /// reads through it.
    /// </summary>
    private List<QuestionDto> _questions = new();
    /// <summary>Kumanda seri numarası → öğrencinin kutucuğu.</summary>
    private readonly Dictionary<string, StudentAnswerItem> _seriden = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Restarted each time a question is shown, so AnswerTimeSec counts from that moment, including
    /// the time spent loading the question's media.
    /// </summary>
    private readonly Stopwatch _sure = new();
    /// <summary>
    /// Belongs to the current playback only; SesiCal replaces it and SesiDurdur cancels it and sets
    /// it to null.
    /// </summary>
    private CancellationTokenSource? _sesCts;
    private string? _sesYolu;
    private int _index;
    /// <summary>
    /// Set by FinishTestAsync or Exit; after that IsleAsync ignores every press and FinishTestAsync
    /// returns at once.
    /// </summary>
    private bool _bitti;

    public ObservableCollection<StudentAnswerItem> StudentAnswers { get; } = new();

    [ObservableProperty] private string _studentCountText = string.Empty;
    [ObservableProperty] private string _questionTitle = string.Empty;
    [ObservableProperty] private string _questionProgressText = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _successRateText = string.Empty;
    [ObservableProperty] private string _correctAnswerText = string.Empty;
    [ObservableProperty] private int _totalStudents;
    [ObservableProperty] private int _answeredCount;
    [ObservableProperty] private int _correctCount;
    [ObservableProperty] private int _wrongCount;
    [ObservableProperty] private int _emptyCount;
    [ObservableProperty] private bool _showProgress;
    [ObservableProperty] private bool _isImageLoadFailed;
    [ObservableProperty] private bool _hasAudio;
    [ObservableProperty] private bool _hasVideo;
    [ObservableProperty] private bool _isResultsTab;
    [ObservableProperty] private bool _isQuestionTab;
    [ObservableProperty] private bool _isAnswerTab;
    [ObservableProperty] private Bitmap? _questionImage;
    [ObservableProperty] private IBrush _progressBrush = Brushes.MediumSlateBlue;
    [ObservableProperty] private IBrush _successBrush = Brushes.Gray;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    private bool _isQuestionMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    private bool _isResultMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    private bool _isLastQuestion;

    /// <summary>
    /// Advancing needs the result step first and is blocked on the last question, so neither A/D
    /// nor NextQuestionAsync can run past the list.
    /// </summary>
    public bool CanGoNext => IsResultMode && !IsLastQuestion;

    public QuestionAnswerViewModel(KumandaService kumanda, AppSession session, IDbContextFactory<ElravikDbContext> dbFactory,
        IQuestionApi questionApi, IAudioPlayer audio, MediaCacheService media, INavigationService nav,
        ILogger<QuestionAnswerViewModel> logger)
    {
        _kumanda = kumanda;
        _session = session;
        _dbFactory = dbFactory;
        _questionApi = questionApi;
        _audio = audio;
        _media = media;
        _nav = nav;
        _logger = logger;
    }

    /// <summary>
    /// Each call adds one more subscription, and DetachKumanda removes one, so the two calls should
    /// be paired.
    /// </summary>
    public void AttachKumanda() => _kumanda.TusGeldi += OnTusGeldi;

    public void DetachKumanda()
    {
        _kumanda.TusGeldi -= OnTusGeldi;
        SesiDurdur();
    }

    public async Task InitFromSessionAsync()
    {
        // An existing quiz id is kept, so rows already saved under it stay part of the same quiz;
        // Guid.Empty means no quiz is running, which FinishTestAsync and Exit restore.
        if (_session.CurrentQuizId == Guid.Empty)
            _session.CurrentQuizId = Guid.NewGuid();

        _questions = _session.SelectedTestQuestions.ToList();
        HasVideo = File.Exists(_session.SelectedTestVideoPath);

        StudentAnswers.Clear();
        _seriden.Clear();
        // A student without a serial still gets a row and counts in TotalStudents but can never
        // answer. Serials are trimmed to match the trimmed incoming serial, and a repeated serial
        // maps to the later student.
        foreach (var s in _session.SelectedStudents)
        {
            var item = new StudentAnswerItem { StudentId = s.Id, NameSurname = s.NameSurname ?? string.Empty };
            StudentAnswers.Add(item);
            if (!string.IsNullOrWhiteSpace(s.JoystickSerialNumber))
                _seriden[s.JoystickSerialNumber.Trim()] = item;
        }
        TotalStudents = StudentAnswers.Count;
        StudentCountText = $"{TotalStudents} öğrenci";

        _logger.LogInformation("Test başladı: {Test} ({Soru} soru, {Ogrenci} öğrenci, quiz {Quiz})",
            _session.SelectedTestName, _questions.Count, TotalStudents, _session.CurrentQuizId);
        // With an empty question list Current is null: the title becomes "Soru 1", the progress
        // text "0 / 1"'s counterpart "0 / 0", and IsLastQuestion is true.
        await ShowQuestionAsync(0);
    }

    /// <summary>
    /// Null whenever _index is outside the list, which every caller checks before using a question.
    /// </summary>
    private QuestionDto? Current => _index >= 0 && _index < _questions.Count ? _questions[_index] : null;

    private async Task ShowQuestionAsync(int index)
    {
        _index = index;
        IsQuestionMode = true;
        IsResultMode = false;
        // For 5 questions, index 4 satisfies 4 >= 4, which disables advancing on the last one.
        IsLastQuestion = _index >= _questions.Count - 1;
        // IsCorrect and AnswerTimeSec keep the previous question's values, but every reader
        // filters on HasAnswered, so the stale values are never used.
        foreach (var item in StudentAnswers)
        {
            item.ResultsVisible = false;
            item.HasAnswered = false;
            item.Answer = string.Empty;
        }
        AnsweredCount = 0;
        ShowProgress = true;
        UpdateProgress();

        var q = Current;
        QuestionTitle = string.IsNullOrWhiteSpace(q?.QuestionTitle) ? $"Soru {_index + 1}" : q!.QuestionTitle!;
        // Index 2 of 10 shows "3 / 10"; Math.Min keeps an empty list at "0 / 0".
        QuestionProgressText = $"{Math.Min(_index + 1, _questions.Count)} / {_questions.Count}";
        _sure.Restart();
        await PresentAsync();
    }

    /// <summary>Sorunun görselini yükler ve sesini çalar (ilk gösterim ve "Tekrar Oku").</summary>
    private async Task PresentAsync()
    {
        var q = Current;
        // The index is captured so that, after each await, a result for a question the teacher has
        // already left is dropped instead of overwriting the new question.
        var indeks = _index;
        QuestionImage = null;
        IsImageLoadFailed = false;
        HasAudio = false;
        _sesYolu = null;
        // Stops the previous question's sound before the new one's media loads.
        SesiDurdur();
        if (q is null) return;

        if (!string.IsNullOrWhiteSpace(q.ImageUrl))
        {
            var yol = await _media.GetLocalPathAsync(q.ImageUrl);
            if (indeks != _index) return;
            try
            {
                // Set before the attempt, so a null path from the cache leaves the download
                // message, while an exception from the Bitmap constructor replaces it with the
                // open message.
                ErrorMessage = "Görsel indirilemedi";
                QuestionImage = yol is null ? null : new Bitmap(yol);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Görsel açılamadı";
                _logger.LogWarning(ex, "Soru görseli açılamadı: {Yol}", yol);
            }
            IsImageLoadFailed = QuestionImage is null;
        }

        if (!string.IsNullOrWhiteSpace(q.SoundUrl))
        {
            var yol = await _media.GetLocalPathAsync(q.SoundUrl);
            if (indeks != _index) return;
            _sesYolu = yol;
            // HasAudio stays false when the cache returns no path; SesiCal then returns without
            // playing.
            HasAudio = yol is not null;
            SesiCal();
        }
    }

    /// <summary>
    /// Replays from the stored path and stops any running playback first, so only one sound plays
    /// at a time.
    /// </summary>
    private void SesiCal()
    {
        if (_sesYolu is null) return;
        SesiDurdur();
        _sesCts = new CancellationTokenSource();
        // Not awaited; the token is the only link to this playback afterwards.
        _ = _audio.PlayAsync(_sesYolu, _sesCts.Token);
    }

    private void SesiDurdur()
    {
        // Clearing the field makes repeated calls harmless; Stop is still called on the player
        // each time.
        _sesCts?.Cancel();
        _sesCts = null;
        _audio.Stop();
    }

    private void UpdateProgress()
    {
        // With 18 of 25 answered this shows "18 / 25 cevap" and "Cevap bekleniyor (7 öğrenci)";
        // with no students the bar never turns green.
        ProgressText = $"{AnsweredCount} / {TotalStudents} cevap";
        var hepsi = TotalStudents > 0 && AnsweredCount >= TotalStudents;
        ProgressBrush = hepsi ? Brushes.SeaGreen : Brushes.MediumSlateBlue;
        StatusText = hepsi ? "Tüm öğrenciler cevapladı" : $"Cevap bekleniyor ({TotalStudents - AnsweredCount} öğrenci)";
    }

    /// <summary>Alıcı kendi thread'inden bildirir; iş UI thread'inde yapılır.</summary>
    private void OnTusGeldi(KumandaResponseData d)
    {
        // The receiver may raise the event off the UI thread, and all bound properties are changed
        // inside IsleAsync.
        if (Dispatcher.UIThread.CheckAccess()) _ = IsleAsync(d);
        else Dispatcher.UIThread.Post(() => _ = IsleAsync(d));
    }

    private async Task IsleAsync(KumandaResponseData d)
    {
        if (_bitti) return;
        // Key and serial are normalised so the matching below ignores whitespace and key letter
        // case.
        var tus = (d.BasilanTus ?? string.Empty).Trim().ToUpperInvariant();
        var seri = (d.SeriNo ?? string.Empty).Trim();

        // The teacher's serial is checked first, so the teacher's presses are never recorded as
        // answers, even if that serial is also mapped to a student.
        if (!string.IsNullOrEmpty(_session.TeacherJoystickSerial)
            && string.Equals(seri, _session.TeacherJoystickSerial.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Cases are tried in order: A or D shows results in question mode, or advances in
            // result mode when CanGoNext allows it. B goes back one question when not on the
            // first, C finishes the test and P exits. Any other key does nothing.
            switch (tus)
            {
                case "A" or "D" when IsQuestionMode: await ShowResultAsync(); break;
                case "A" or "D" when CanGoNext: await NextQuestionAsync(); break;
                case "B" when _index > 0: await ShowQuestionAsync(_index - 1); break;
                case "C": await FinishTestAsync(); break;
                case "P": Exit(); break;
            }
            return;
        }

        // Bilinmeyen kumanda, sonuç modu veya zaten cevaplamış öğrenci: yok sayılır.
        if (!IsQuestionMode || !_seriden.TryGetValue(seri, out var item) || item.HasAnswered || string.IsNullOrEmpty(tus))
            return;

        // Only the first press counts, because later presses fail the HasAnswered check above.
        item.Answer = tus;
        // The key is compared with the trimmed correct answer; a question with no answer makes
        // every response wrong.
        item.IsCorrect = string.Equals(tus, Current?.Answer?.Trim(), StringComparison.OrdinalIgnoreCase);
        // Math.Round rounds midpoints to even, so 12.5 s is stored as 12 and 13.5 s as 14.
        item.AnswerTimeSec = (int)Math.Round(_sure.Elapsed.TotalSeconds);
        item.HasAnswered = true;
        AnsweredCount++;
        UpdateProgress();
    }

    [RelayCommand]
    private async Task ShowResultAsync()
    {
        // The guard makes repeated A/D presses or button clicks in result mode do nothing.
        if (!IsQuestionMode || Current is null) return;
        SesiDurdur();
        IsQuestionMode = false;
        IsResultMode = true;
        ShowProgress = false;
        ShowResultsTab();
        foreach (var item in StudentAnswers) item.ResultsVisible = true;

        CorrectCount = StudentAnswers.Count(i => i.HasAnswered && i.IsCorrect);
        WrongCount = StudentAnswers.Count(i => i.HasAnswered && !i.IsCorrect);
        EmptyCount = StudentAnswers.Count(i => !i.HasAnswered);
        // 14 correct of 25 students gives 56, shown amber; unanswered students count in the
        // denominator, so they lower the rate.
        var oran = TotalStudents == 0 ? 0 : (int)Math.Round((double)CorrectCount / TotalStudents * 100);
        SuccessRateText = $"%{oran}";
        SuccessBrush = new SolidColorBrush(Color.Parse(oran >= 60 ? "#047857" : oran >= 40 ? "#B45309" : "#BE123C"));
        CorrectAnswerText = Current.Answer ?? "-";

        // Saved each time results are shown, which is also how a revisited question replaces its
        // earlier rows.
        await SaveAnswersAsync();
        StatusText = IsLastQuestion ? "Son soru — testi bitirebilirsiniz" : "Sonraki soruya geçebilirsiniz";
    }

    /// <summary>
    /// Geçerli sorunun cevaplarını yazar. Aynı soru (B ile geri dönülünce) tekrar sorulursa önceki
    /// gönderilmemiş satırları yenileriyle değiştirilir.
    /// </summary>
    private async Task SaveAnswersAsync()
    {
        var q = Current;
        if (q is null) return;
        var quizId = _session.CurrentQuizId;
        // One timestamp is shared by all rows saved for this question.
        var simdi = DateTime.Now;
        try
        {
            await using var ctx = await _dbFactory.CreateDbContextAsync();
            // Only untransferred rows for this quiz and question are removed; rows already sent
            // stay, so revisiting after a send adds new rows beside them.
            ctx.QuestionAnswers.RemoveRange(await ctx.QuestionAnswers
                .Where(a => a.QuizId == quizId && a.QuestionId == q.Id && !a.IsTransferred).ToListAsync());
            var ogrenciler = _session.SelectedStudents.ToDictionary(s => s.Id);
            foreach (var item in StudentAnswers.Where(i => i.HasAnswered))
            {
                // TestId falls back to the question's own; ClassroomId comes from the session
                // classroom, else the student's classroom, else 0.
                ctx.QuestionAnswers.Add(new QuestionAnswer
                {
                    QuizId = quizId,
                    TestId = _session.SelectedTestId ?? q.TestId,
                    ClassroomId = _session.SelectedClassroom?.Id ?? (ogrenciler.TryGetValue(item.StudentId, out var s) ? s.ClassroomId : 0),
                    StudentId = item.StudentId,
                    QuestionId = q.Id,
                    Answer = item.Answer,
                    CorrectAnswer = q.Answer,
                    QuestionAnswerTimeSecond = item.AnswerTimeSec,
                    LocalAnswerTime = simdi,
                    IsTransferred = false
                });
            }
            // Deletions and inserts are committed together in this single save.
            await ctx.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the screen moves on and those answers are not in the
            // database.
            _logger.LogError(ex, "Cevaplar kaydedilemedi (soru {Soru})", q.Id);
        }
    }

    [RelayCommand]
    private void ShowResultsTab() => SetTab(results: true);

    [RelayCommand]
    private void ShowQuestionTab() => SetTab(question: true);

    [RelayCommand]
    private void ShowAnswerTab() => SetTab(answer: true);

    /// <summary>
    /// Each call leaves exactly one tab flag true.
    /// </summary>
    private void SetTab(bool results = false, bool question = false, bool answer = false)
    {
        IsResultsTab = results;
        IsQuestionTab = question;
        IsAnswerTab = answer;
    }

    [RelayCommand]
    private async Task NextQuestionAsync()
    {
        if (CanGoNext) await ShowQuestionAsync(_index + 1);
    }

    [RelayCommand]
    private async Task FinishTestAsync()
    {
        if (_bitti) return;
        _bitti = true;
        SesiDurdur();
        // Finishing during the question step would otherwise lose the current answers, since rows
        // are only written when results are shown.
        if (IsQuestionMode) await SaveAnswersAsync();
        // Runs after the save above, so the current question's rows are included.
        await SendAnswersAsync(_session.CurrentQuizId);
        _session.CurrentQuizId = Guid.Empty;
        _nav.NavigateTo<HomeView>();
    }

    /// <summary>
    /// Bu testin gönderilmemiş cevaplarını yollar; yalnız başarıda IsTransferred = true olur,
    /// aksi halde satırlar senkronla sonra gider.
    /// </summary>
    private async Task SendAnswersAsync(Guid quizId)
    {
        try
        {
            await using var ctx = await _dbFactory.CreateDbContextAsync();
            // All untransferred rows of this quiz, from every question, are sent in one request
            // after conversion by SenkronService.SunucuDtosu.
            var satirlar = await ctx.QuestionAnswers.Where(a => a.QuizId == quizId && !a.IsTransferred).ToListAsync();
            if (satirlar.Count == 0) return;
            var sonuc = await _questionApi.PostAnswersAsync(satirlar.Select(SenkronService.SunucuDtosu).ToList());
            if (!sonuc.Success)
            {
                _logger.LogWarning("Cevaplar gönderilemedi, senkronla gidecek: {Hata}", sonuc.ErrorMessage);
                return;
            }
            // Rows are marked only after the server reports success; on failure or exception they
            // remain for the sync to send.
            foreach (var a in satirlar) a.IsTransferred = true;
            await ctx.SaveChangesAsync();
            _logger.LogInformation("{Adet} cevap sunucuya gönderildi (quiz {Quiz})", satirlar.Count, quizId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cevaplar gönderilemedi, senkronla gidecek (quiz {Quiz})", quizId);
        }
    }

    [RelayCommand]
    private void Exit()
    {
        // Unlike FinishTestAsync, nothing is saved or sent here; rows already written stay
        // untransferred.
        _bitti = true;
        SesiDurdur();
        _session.CurrentQuizId = Guid.Empty;
        _nav.NavigateTo<HomeView>();
    }

    [RelayCommand]
    private async Task RereadQuestionAsync() => await PresentAsync();

    [RelayCommand]
    private void PlayAudio() => SesiCal();

    [RelayCommand]
    private void PlayVideo()
    {
        var yol = _session.SelectedTestVideoPath;
        if (!File.Exists(yol)) return;
        SesiDurdur();
        var pencere = new TestVideoWindow(yol);
        // The video window is owned by the main window under the classic desktop lifetime,
        // otherwise it opens on its own.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            pencere.Show(owner);
        else
            pencere.Show();
    }
}
