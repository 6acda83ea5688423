/*
 * Sends the category, test, answer and quiz-result requests on relative paths and hands every
 * response to ApiYanit.OkuAsync. As a result, error statuses come back as failed ResultDto values
 * rather than exceptions. No state is kept beyond the injected HttpClient. The Guid quizId is
 * written into the path in its default hyphenated form.
 */
using System.Net.Http.Json;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

public class QuestionApi : IQuestionApi
{
    private readonly HttpClient _http;
    public QuestionApi(HttpClient http) => _http = http;

    public Task<ResultDto<List<Category>>> GetCategoriesAsync(CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<Category>>>(_http.GetAsync("categories", ct), ct);

    public Task<ResultDto<List<TestsDto>>> GetTestsByCategoryAsync(int categoryId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<TestsDto>>>(_http.GetAsync($"categories/{categoryId}/tests", ct), ct);

    /// <summary>
    /// The whole answer list is posted as one JSON array in a single request; the reply carries no
    /// data beyond success and a message.
    /// </summary>
    public Task<ResultDto> PostAnswersAsync(List<QuestionAnswerToServerDto> answers, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto>(_http.PostAsJsonAsync("answers", answers, JsonDefaults.Options, ct), ct);

    public Task<ResultDto<List<SolvedAnswerRow>>> GetSolvedAnswersAsync(int schoolId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<SolvedAnswerRow>>>(_http.GetAsync($"schools/{schoolId}/solved-answers", ct), ct);

    public Task<ResultDto<SolvedTestWithRates>> GetSolvedTestRatesAsync(Guid quizId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<SolvedTestWithRates>>(_http.GetAsync($"quizzes/{quizId}/rates", ct), ct);

    public Task<ResultDto<List<QuizDetailQuestion>>> GetSolvedTestQuestionsAsync(Guid quizId, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<List<QuizDetailQuestion>>>(_http.GetAsync($"quizzes/{quizId}/questions", ct), ct);
}
