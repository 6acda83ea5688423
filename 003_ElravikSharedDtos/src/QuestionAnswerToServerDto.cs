/*
 * One student's answer to one question within a quiz run, with the expected answer, time taken and
 * local answer time; data only.
 */
namespace Elravik.Shared.Dtos;

public class QuestionAnswerToServerDto
{
    public Guid QuizId { get; set; }
    public int TestId { get; set; }
    public int ClassroomId { get; set; }
    public int StudentId { get; set; }
    public int QuestionId { get; set; }
    public string? Answer { get; set; }
    public string? CorrectAnswer { get; set; }
    public int QuestionAnswerTimeSecond { get; set; }
    public DateTime LocalAnswerTime { get; set; }
}
