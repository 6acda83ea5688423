using System.Net.Http.Json;
using System.Text.Json;
using Elravik.Shared.Dtos;

namespace Elravik.App.Services.Api;

/// <summary>
/// Sunucu cevabını ResultDto olarak okur; hata durum kodunda da gövde okunur, böylece sunucunun
/// ErrorMessage'ı ekrana ulaşır. Gövde JSON değilse durum kodundan bir hata mesajı kurulur.
/// </summary>
internal static class ApiYanit
{
    public static async Task<T> OkuAsync<T>(Task<HttpResponseMessage> istek, CancellationToken ct) where T : ResultDto, new()
    {
        using var resp = await istek.ConfigureAwait(false);
        T? dto = null;
        try
        {
            dto = await resp.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, ct).ConfigureAwait(false);
        }
        catch (JsonException) when (!resp.IsSuccessStatusCode)
        {
        }

        if (!resp.IsSuccessStatusCode)
        {
            var mesaj = dto?.ErrorMessage;
            return new T
            {
                Success = false,
                ErrorMessage = string.IsNullOrWhiteSpace(mesaj) ? $"Sunucu hatası: {(int)resp.StatusCode} {resp.ReasonPhrase}" : mesaj
            };
        }
        return dto ?? new T { Success = false, ErrorMessage = "Sunucudan boş yanıt geldi" };
    }

    /// <summary>Liste dönen uçlar için: başarısızlık sunucunun mesajıyla istisna olur.</summary>
    public static IReadOnlyList<TItem> ListeVeyaHata<TItem>(ResultDto<List<TItem>> r) => r.Success
        ? r.ReturnData ?? new List<TItem>()
        : throw new HttpRequestException(r.ErrorMessage);
}
