namespace Elravik.App.Services.Api;

using Elravik.Shared.Dtos;
using Elravik.Data.Entities;

/// <summary>Question/Test/Quiz endpoint'leri — soru ve test çözüm akışı.</summary>
public interface IQuestionApi
{
    /// <summary>Kategorileri getirir.</summary>
    Task<ResultDto<List<Category>>> GetCategoriesAsync(CancellationToken ct = default);

    /// <summary>Belirtilen kategorideki testleri getirir.</summary>
    Task<ResultDto<List<TestsDto>>> GetTestsByCategoryAsync(int categoryId, CancellationToken ct = default);

    /// <summary>Çözülen testin cevaplarını sunucuya yollar.</summary>
    Task<ResultDto> PostAnswersAsync(List<QuestionAnswerToServerDto> answers, CancellationToken ct = default);

    /// <summary>Okulda çözülmüş testlerin özet listesini getirir.</summary>
    Task<ResultDto<List<SolvedAnswerRow>>> GetSolvedAnswersAsync(int schoolId, CancellationToken ct = default);

    /// <summary>Çözülmüş testin oranlarını getirir.</summary>
    Task<ResultDto<SolvedTestWithRates>> GetSolvedTestRatesAsync(Guid quizId, CancellationToken ct = default);

    /// <summary>Çözülmüş testin sorularını ve cevaplarını getirir.</summary>
    Task<ResultDto<List<QuizDetailQuestion>>> GetSolvedTestQuestionsAsync(Guid quizId, CancellationToken ct = default);
}
