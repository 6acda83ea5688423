/*
 * Answer data after solving. SolvedAnswerRow is one stored answer per quiz, student and question,
 * with its save time. SolvedTestWithRates adds question, correct and wrong counts to SolvedTest.
 * QuizDetailQuestion pairs one student's answer with its correctness and display names. None of
 * these classes holds logic.
 */
namespace Elravik.Shared.Dtos;

/// <summary>Sunucuya kaydedilmiş tek bir cevap.</summary>
public class SolvedAnswerRow
{
    public Guid QuizId { get; set; }
    public int TestId { get; set; }
    public int ClassroomId { get; set; }
    public int StudentId { get; set; }
    public int QuestionId { get; set; }
    public string? Answer { get; set; }
    public string? CorrectAnswer { get; set; }
    public int QuestionAnswerTimeSecond { get; set; }
    public DateTime SaveDate { get; set; }
    public DateTime LocalAnswerTime { get; set; }
}

/// <summary>
/// The three counts are plain settable values; nothing here keeps them consistent with each other.
/// </summary>
public class SolvedTestWithRates : SolvedTest
{
    public int QuestionNumber { get; set; }
    public int CorrectAnswerNumber { get; set; }
    public int WrongAnswerNumber { get; set; }
}

/// <summary>Çözülmüş testte bir öğrencinin bir soruya cevabı.</summary>
public class QuizDetailQuestion
{
    public int QuestionId { get; set; }
    public string? QuestionTitle { get; set; }
    public int StudentId { get; set; }
    public string? StudentName { get; set; }
    public bool IsCorrect { get; set; }
    public string? Answer { get; set; }
    public string? CorrectAnswer { get; set; }
    public int QuestionAnswerTimeSecond { get; set; }
    public string? TestName { get; set; }
    public string? ClassroomName { get; set; }
    public string? ClassName { get; set; }
}
