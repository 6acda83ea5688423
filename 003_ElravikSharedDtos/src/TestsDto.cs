/*
 * A test with its category ids and names, levels, declared question count, video URL and optional
 * question list. Each question carries its answer, answer time, level and media URLs. Two name
 * fields, nullable lists and a separate count mean readers pick fallbacks, as the test list does.
 */
namespace Elravik.Shared.Dtos;

public class TestsDto
{
    public int Id { get; set; }
    public string? TestName { get; set; }
    public string? Name { get; set; }
    public List<int>? CategoryIds { get; set; }
    public List<string>? CategoryNames { get; set; }
    public string? Level { get; set; }
    public string? GradeLevel { get; set; }
    public int QuestionCount { get; set; }
    /// <summary>Testin önizleme videosu.</summary>
    public string? VideoUrl { get; set; }
    public List<QuestionDto>? Questions { get; set; }
}

public class QuestionDto
{
    public int Id { get; set; }
    public int TestId { get; set; }
    public string? QuestionTitle { get; set; }
    /// <summary>Doğru cevap (kumanda tuşu).</summary>
    public string? Answer { get; set; }
    public int TimeToAnswer { get; set; }
    public string? Level { get; set; }
    public string? ImageUrl { get; set; }
    public string? SoundUrl { get; set; }
}
