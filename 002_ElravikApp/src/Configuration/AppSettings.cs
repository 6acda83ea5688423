namespace Elravik.App.Configuration;

/// <summary>
/// "AppSettings" bölümü (appsettings.json, appsettings.local.json). Canlı sunucu adresi kodda
/// yoktur; kurulumda ayar dosyasıyla verilir.
/// </summary>
public class AppSettings
{
    /// <summary>Canlı (okul) sunucusunun API adresi.</summary>
    public string ApiBaseUrl { get; set; } = string.Empty;

    /// <summary>Yerel / test sunucusunun API adresi.</summary>
    public string LocalApiBaseUrl { get; set; } = "http://127.0.0.1:5080/";

    /// <summary>true: yerel API kullanılır.</summary>
    public bool UseLocalApi { get; set; } = true;

    /// <summary>
    /// Kullanılacak API adresi. API istemcileri göreli adres kullandığı için sonu '/' ile biter
    /// (yoksa eklenir).
    /// </summary>
    public string AktifApiBaseUrl()
    {
        var url = (UseLocalApi ? LocalApiBaseUrl : ApiBaseUrl).Trim();
        return url.EndsWith('/') ? url : url + "/";
    }
}
