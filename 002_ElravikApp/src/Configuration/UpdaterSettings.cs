namespace Elravik.App.Configuration;

/// <summary>"UpdaterSettings" bölümü: güncelleme manifest'i ve kontrol sıklığı.</summary>
public class UpdaterSettings
{
    /// <summary>Apps[modül][platform] manifest'inin mutlak adresi.</summary>
    public string VersionCheckUrl { get; set; } = string.Empty;

    /// <summary>Manifest'te bu uygulamanın anahtarı.</summary>
    public string ModuleName { get; set; } = "elravik";

    /// <summary>true: manifest'te Sha256 yoksa paket kurulmaz (false: geriye uyumlu gevşek mod).</summary>
    public bool RequireHashVerification { get; set; }

    /// <summary>Periyodik kontrol aralığı (dakika, en az 1).</summary>
    public int UpdateCheckIntervalMinutes { get; set; } = 60;
}
