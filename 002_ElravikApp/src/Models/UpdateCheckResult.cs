/*
 * A plain result holder. Every property defaults to false or null, so a freshly created instance
 * reports no available update and no error.
 */
namespace Elravik.App.Models;

/// <summary>UpdateService.CheckForUpdateAsync sonucu.</summary>
public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public string? LocalVersion { get; set; }
    public string? RemoteVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ExpectedSha256 { get; set; }
    /// <summary>Kontrol başarısızsa kullanıcıya gösterilecek mesaj.</summary>
    public string? ErrorMessage { get; set; }
}
