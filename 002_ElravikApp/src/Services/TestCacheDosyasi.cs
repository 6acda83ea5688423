using System.IO;
using System.Text.Json;
using Elravik.App.Services.Api;
using Elravik.Data;
using Elravik.Shared.Dtos;
using Serilog;

namespace Elravik.App.Services;

/// <summary>
/// Test listesinin yerel JSON kopyası.
///
/// <para>Yazma önce geçici dosyaya yapılır, ardından asıl dosyanın
/// üzerine taşınır.</para>
/// </summary>
public static class TestCacheDosyasi
{
    public static async Task YazAsync(
        IReadOnlyCollection<TestsDto> testler, CancellationToken ct = default)
    {
        string yol = DbPaths.GetTestsCachePath();
        string gecici = yol + ".tmp";

        string json = JsonSerializer.Serialize(testler);

        // Writing to a sibling .tmp file first means a crash mid-write leaves the previous cache
        // untouched.
        await File.WriteAllTextAsync(gecici, json, ct);
        // Move with overwrite swaps the finished file into place in one step, so a reader sees
        // either the whole old list or the whole new one.
        File.Move(gecici, yol, overwrite: true);
    }

    /// <summary>Dosya yoksa ya da bozuksa boş liste — hata fırlatılmaz.</summary>
    public static async Task<List<TestsDto>> OkuAsync(CancellationToken ct = default)
    {
        string yol = DbPaths.GetTestsCachePath();
        if (!File.Exists(yol))
        {
            return [];
        }

        try
        {
            string json = await File.ReadAllTextAsync(yol, ct);
            // A file holding JSON null deserializes to null, which also comes back as an empty
            // list.
            return JsonSerializer.Deserialize<List<TestsDto>>(json, JsonDefaults.Options) ?? [];
        }
        catch (OperationCanceledException)
        {
            // İptal bozuk dosya gibi ele alınmaz, yukarı iletilir
            throw;
        }
        catch (Exception arıza)
        {
            // Hem okuma hem çözümleme: bozuk dosya seansın çöküşüne dönmemeli
            Log.Warning(arıza, "Test cache okunamadı, bozuk dosya siliniyor: {Yol}", yol);
            // A failed delete is ignored; the next read hits the same file and falls back to an
            // empty list again.
            try { File.Delete(yol); } catch { }
            return [];
        }
    }
}
