/*
 * Posts the phone number and password as one JSON object to auth/login; the reply is read through
 * ApiYanit.OkuAsync.
 */
using System.Net.Http.Json;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

public class AuthApi : IAuthApi
{
    private readonly HttpClient _http;
    public AuthApi(HttpClient http) => _http = http;

    public Task<ResultDto<LoginResponseDto>> LoginAsync(string phoneNumber, string password, CancellationToken ct = default)
        => ApiYanit.OkuAsync<ResultDto<LoginResponseDto>>(
            _http.PostAsJsonAsync("auth/login", new { phoneNumber, password }, JsonDefaults.Options, ct), ct);
}
