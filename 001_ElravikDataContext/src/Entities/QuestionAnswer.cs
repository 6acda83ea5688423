/*
 * An answer row with a database-generated Id. QuizId is a Guid stored as TEXT. IsTransferred is
 * stored as INTEGER 0 or 1 and is false on a freshly created instance.
 */
namespace Elravik.Data.Entities;

/// <summary>Bir öğrencinin bir soruya verdiği cevap; IsTransferred sunucuya gidince true olur.</summary>
public class QuestionAnswer
{
    public int Id { get; set; }
    public Guid QuizId { get; set; }
    public int TestId { get; set; }
    public int ClassroomId { get; set; }
    public int StudentId { get; set; }
    public int QuestionId { get; set; }
    public string? Answer { get; set; }
    public string? CorrectAnswer { get; set; }
    public int QuestionAnswerTimeSecond { get; set; }
    public DateTime LocalAnswerTime { get; set; }
    public bool IsTransferred { get; set; }
}
