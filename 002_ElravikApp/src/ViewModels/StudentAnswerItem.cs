/*
 * Holds one student's answer state for a list row and derives its colors, texts and icon flags.
 * The CommunityToolkit source generator turns each [ObservableProperty] field into a notifying
 * property, and the partial change hooks below re-announce the computed properties that depend on
 * it, so bound views refresh without setting them directly.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elravik.App.ViewModels;

public partial class StudentAnswerItem : ObservableObject
{
    public int StudentId { get; init; }
    public string NameSurname { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _hasAnswered;

    [ObservableProperty]
    private string _answer = string.Empty;

    [ObservableProperty]
    private int _answerTimeSec;

    [ObservableProperty]
    private bool _isCorrect;

    [ObservableProperty]
    private bool _resultsVisible;

    /// <summary>
    /// Unanswered rows are gray; answered rows stay green until ResultsVisible, then turn red if
    /// wrong.
    /// </summary>
    public string Background => HasAnswered
        ? ResultsVisible
            ? (IsCorrect ? "#22C55E" : "#EF4444")
            : "#22C55E"
        : "#F1F5F9";

    public string Foreground => HasAnswered ? "White" : "#64748B";

    public string AnswerText => HasAnswered ? Answer : "—";

    public string AnswerTimeText => HasAnswered ? $"{AnswerTimeSec} sn" : "-";

    /// <summary>
    /// Both icons stay hidden for unanswered rows, even after results are shown.
    /// </summary>
    public bool ShowCorrectIcon => ResultsVisible && HasAnswered && IsCorrect;

    public bool ShowWrongIcon => ResultsVisible && HasAnswered && !IsCorrect;

    partial void OnHasAnsweredChanged(bool value) => NotifyVisual();

    /// <summary>
    /// Only AnswerText reads Answer, so it alone is re-announced here.
    /// </summary>
    partial void OnAnswerChanged(string value) => OnPropertyChanged(nameof(AnswerText));

    partial void OnIsCorrectChanged(bool value) => NotifyVisual();

    partial void OnResultsVisibleChanged(bool value) => NotifyVisual();

    /// <summary>
    /// Raises every derived property because each one reads HasAnswered, IsCorrect or
    /// ResultsVisible.
    /// </summary>
    private void NotifyVisual()
    {
        OnPropertyChanged(nameof(Background));
        OnPropertyChanged(nameof(Foreground));
        OnPropertyChanged(nameof(AnswerText));
        OnPropertyChanged(nameof(AnswerTimeText));
        OnPropertyChanged(nameof(ShowCorrectIcon));
        OnPropertyChanged(nameof(ShowWrongIcon));
    }
}
