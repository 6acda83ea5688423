namespace Elravik.App.Services.Api;

using Elravik.Shared.Dtos;

/// <summary>Login endpoint'i.</summary>
public interface IAuthApi
{
    /// <summary>Verilen numara/şifre ile sunucuya giriş yapar.</summary>
    Task<ResultDto<LoginResponseDto>> LoginAsync(
        string phoneNumber,
        string password,
        CancellationToken ct = default);
}
