namespace Elravik.App;

/// <summary>
/// Yoklama sonrası akışın nasıl devam edeceğini belirler.
/// </summary>
public enum PostYoklamaFlow
{
    /// <summary>Home'a dön.</summary>
    BackToHome,

    /// <summary>Doğrudan test ekranına git.</summary>
    StartTest
}
