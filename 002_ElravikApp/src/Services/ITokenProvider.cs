namespace Elravik.App.Services;

/// <summary>Auth token'ı bellekte tutan sağlayıcı.</summary>
public interface ITokenProvider
{
    /// <summary>Bellekteki auth token'ı döndürür; yüklü değilse null.</summary>
    string? GetToken();

    /// <summary>Bellekteki token'ın son kullanma zamanını döndürür.</summary>
    DateTime? GetTokenExpire();

    /// <summary>Bellekteki token'ı değiştirir.</summary>
    void SetToken(string token, DateTime expire);

    /// <summary>Bellekteki token'ı temizler.</summary>
    void Clear();

    /// <summary>DB'deki token'ı hafızaya alır.</summary>
    Task LoadFromDbAsync(CancellationToken ct = default);
}
