using System.Text.Json;

namespace Elravik.App.Services.Api;

/// <summary>Sunucu ve önbellek JSON'u için ortak ayarlar (büyük/küçük harf duyarsız).</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
