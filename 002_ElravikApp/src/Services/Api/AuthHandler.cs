using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Elravik.App.Services.Api;

/// <summary>
/// Okul ve soru client'larına eklenen handler: her isteğe <c>Authorization: Bearer</c> ekler,
/// sunucu 401 dönerse <see cref="TokenInvalidated"/> olayını yükseltir.
/// </summary>
public class AuthHandler : DelegatingHandler
{
    /// <summary>Sunucu token'ı reddetti (401). Herhangi bir thread'den yükselebilir.</summary>
    public static event Action? TokenInvalidated;

    private readonly ITokenProvider _tokenProvider;
    private readonly ILogger<AuthHandler> _logger;

    public AuthHandler(ITokenProvider tokenProvider, ILogger<AuthHandler> logger)
    {
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read on every send: IHttpClientFactory keeps handler chains alive for minutes.
        var token = _tokenProvider.GetToken();
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogWarning("Sunucu 401 döndü: {Uri}", request.RequestUri);
            TokenInvalidated?.Invoke();
        }
        return response;
    }
}
