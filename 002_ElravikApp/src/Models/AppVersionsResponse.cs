namespace Elravik.App.Models;

/// <summary>Güncelleme manifest'i: Apps[modül][platform] → sürüm bilgisi.</summary>
public class AppVersionsResponse
{
    public Dictionary<string, Dictionary<string, AppVersionInfo>> Apps { get; set; } = new();
}

/// <summary>Bir modülün bir platformdaki son sürümü.</summary>
public class AppVersionInfo
{
    public string Version { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}
