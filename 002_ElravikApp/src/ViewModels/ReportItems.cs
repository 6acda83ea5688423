/*
 * Row models for the two report sheets. ReportListItem turns a quiz's counts into a success rate,
 * a text and a colour. ReportDetailItem turns one answer's IsEmpty and IsCorrect flags into status
 * text and colours.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elravik.Shared.Dtos;
using System;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;

namespace Elravik.App.ViewModels;

/// <summary>
/// Sheet 1: Solved quizzes list row item.
/// </summary>
public class ReportListItem
{
    public Guid QuizId { get; set; }
    public string TestName { get; set; } = string.Empty;
    public string ClassroomName { get; set; } = string.Empty;
    public DateTime SolvedDate { get; set; }
    /// <summary>
    /// A default DateTime means no date and is shown as "-".
    /// </summary>
    public string SolvedDateText => SolvedDate == default ? "-" : SolvedDate.ToString("dd.MM.yyyy HH:mm");
    public int TestId { get; set; }

    public int StudentCount { get; set; }
    public int CorrectCount { get; set; }
    public int AnswerCount { get; set; }
    public int QuestionCount { get; set; }

    // Derived metrics (relative count)
    public int ExpectedAnswers => StudentCount * QuestionCount;
    /// <summary>
    /// No students or no questions means no rate, shown as a dash in slate.
    /// </summary>
    public bool HasSuccessRate => ExpectedAnswers > 0;
    public string OzetText => $"{StudentCount} öğrenci • {AnswerCount} cevap";
    /// <summary>
    /// 3 students × 10 questions expect 30 answers; 21 correct gives 70. Missing answers count as
    /// not correct.
    /// </summary>
    public int SuccessRate => !HasSuccessRate ? 0 : (int)Math.Round((double)CorrectCount / ExpectedAnswers * 100);
    public string SuccessText => !HasSuccessRate ? "—" : $"%{SuccessRate}";

    /// <summary>
    /// Thresholds are 60 and above green, 40 to 59 amber, below 40 red, the same colours the quiz
    /// results use.
    /// </summary>
    public string SuccessColor
    {
        get
        {
            if (!HasSuccessRate) return "#94A3B8"; // slate-400
            if (SuccessRate >= 60) return "#047857"; // emerald-700
            if (SuccessRate >= 40) return "#B45309"; // amber-700
            return "#BE123C"; // rose-700
        }
    }
}

/// <summary>
/// Sheet 2: Student breakdown row item.
/// </summary>
public partial class ReportDetailItem : ObservableObject
{
    public int StudentId { get; set; }
    public string StudentName { get; set; } = string.Empty;

    // Store raw flags instead of generating string values directly
    public bool IsCorrect { get; set; }
    public bool IsEmpty { get; set; }
    public string Answer { get; set; } = string.Empty;
    public string CorrectAnswer { get; set; } = string.Empty;

    /// <summary>
    /// IsEmpty wins over IsCorrect, so an empty row is "Boş" whatever IsCorrect holds.
    /// </summary>
    public string CevapDurumu => IsEmpty ? "Boş" : (IsCorrect ? "Doğru" : "Yanlış");
    public string AnswerText => IsEmpty ? "—" : Answer;

    public int AnswerTimeSec { get; set; }
    public string AnswerTimeText => IsEmpty ? "—" : $"{AnswerTimeSec} sn";

    public int QuestionId { get; set; }
    public string QuestionTitle { get; set; } = string.Empty;

    /// <summary>
    /// Only this property raises change notifications; the plain properties and the texts derived
    /// from them are not re-announced if changed later.
    /// </summary>
    [ObservableProperty]
    private bool _isHighlighted;

    public string DurumColor
    {
        get
        {
            if (IsEmpty) return "#64748B"; // slate-500
            return IsCorrect ? "#047857" : "#BE123C"; // emerald-700/rose-700
        }
    }

    public string DurumBg
    {
        get
        {
            if (IsEmpty) return "#F1F5F9"; // slate-100
            return IsCorrect ? "#D1FAE5" : "#FFE4E6"; // emerald-100/rose-100
        }
    }
}
