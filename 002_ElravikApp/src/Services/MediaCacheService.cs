using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Elravik.Data;
using Microsoft.Extensions.Logging;

namespace Elravik.App.Services;

/// <summary>
/// Soru görselleri, sesleri ve test videoları için yerel dosya önbelleği. Her URL bir kez
/// indirilir ("media" istemcisiyle) ve uygulama veri klasöründeki "media" klasöründe saklanır.
/// </summary>
public class MediaCacheService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<MediaCacheService> _logger;
    // Aynı URL için aynı anda gelen istekler tek indirmeyi paylaşır.
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _suren = new();

    public MediaCacheService(IHttpClientFactory httpFactory, ILogger<MediaCacheService> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public static string GetCacheDirectory()
    {
        var klasor = Path.Combine(DbPaths.GetAppDataDirectory(), "media");
        Directory.CreateDirectory(klasor);
        return klasor;
    }

    /// <summary>
    /// Medyanın yerel yolunu verir; dosya yoksa indirir. Boş URL ya da başarısız indirme null
    /// döner (loglanır). Yalnız çağıranın kendi iptali fırlatılır.
    /// </summary>
    public async Task<string?> GetLocalPathAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var yol = YerelYol(url);
        if (File.Exists(yol)) return yol;

        return await _suren.GetOrAdd(url, u => new Lazy<Task<string?>>(() => IndirAsync(u, yol))).Value.WaitAsync(ct);
    }

    private async Task<string?> IndirAsync(string url, string yol)
    {
        var gecici = yol + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var yanit = await _httpFactory.CreateClient("media")
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            yanit.EnsureSuccessStatusCode();
            await using (var dosya = File.Create(gecici))
                await yanit.Content.CopyToAsync(dosya).ConfigureAwait(false);
            // Yarım inen dosya asıl adla hiç görünmez.
            File.Move(gecici, yol, overwrite: true);
            _logger.LogInformation("Medya indirildi: {Url} → {Yol}", url, yol);
            return yol;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Medya indirilemedi: {Url}", url);
            try { File.Delete(gecici); } catch { }
            return null;
        }
        finally
        {
            // Başarısız indirme sonraki istekte yeniden denenir.
            _suren.TryRemove(url, out _);
        }
    }

    /// <summary>URL'nin özetinden dosya adı; uzantı (.png, .mp3, .mp4 ...) oynatıcılar için korunur.</summary>
    private static string YerelYol(string url)
    {
        var ozet = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32].ToLowerInvariant();
        var uzanti = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath) : Path.GetExtension(url);
        if (uzanti.Length > 8) uzanti = "";
        return Path.Combine(GetCacheDirectory(), ozet + uzanti);
    }
}
