/*
 * Writes a desktop launcher when none exists. EnsureDesktopShortcut locates the desktop folder,
 * picks a file format by operating system, and returns early if the target file is already there,
 * so repeated calls leave an existing shortcut untouched. On Linux, the Exec line is built by
 * CalistirmaKomutu and quoted by Tirnakla. On systems other than Windows and Linux, nothing is
 * written.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Elravik.App.Services;

/// <summary>
/// Masaüstünde programa kısayol yoksa bir kez oluşturur: Linux'ta .desktop dosyası, Windows'ta
/// .url kısayolu. Açılışı asla bozmaz: her hata loglanıp yutulur.
/// </summary>
public class DesktopShortcutService
{
    private const string KisayolAdi = "ElraVik";

    private readonly ILogger<DesktopShortcutService> _logger;

    public DesktopShortcutService(ILogger<DesktopShortcutService> logger)
    {
        _logger = logger;
    }

    public void EnsureDesktopShortcut()
    {
        try
        {
            var masaustu = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Masaüstü klasörü olmayan (ör. sunucu) oturumlarda kısayol yazılmaz.
            if (string.IsNullOrEmpty(masaustu) || !Directory.Exists(masaustu))
                return;

            var appDir = AppContext.BaseDirectory;
            var ikon = Path.Combine(appDir, "Assets", "appicon.ico");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var yol = Path.Combine(masaustu, KisayolAdi + ".url");
                if (File.Exists(yol)) return;
                // ProcessPath can be null; in that case, an exe with this name beside the app
                // files is assumed.
                var exe = Environment.ProcessPath ?? Path.Combine(appDir, "Elravik.App.exe");
                File.WriteAllText(yol,
                    "[InternetShortcut]\r\n" +
                    $"URL={new Uri(exe).AbsoluteUri}\r\n" +
                    $"IconFile={ikon}\r\nIconIndex=0\r\n");
                _logger.LogInformation("Masaüstü kısayolu oluşturuldu: {Yol}", yol);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The Linux file name differs from KisayolAdi, so the existence check looks only
                // for elravik.desktop.
                var yol = Path.Combine(masaustu, "elravik.desktop");
                if (File.Exists(yol)) return;
                File.WriteAllText(yol,
                    "[Desktop Entry]\n" +
                    "Type=Application\n" +
                    $"Name={KisayolAdi}\n" +
                    $"Exec={CalistirmaKomutu(appDir)}\n" +
                    $"Path={appDir}\n" +
                    $"Icon={ikon}\n" +
                    "Terminal=false\n" +
                    "Categories=Education;\n");
                // Masaüstü ortamları yalnızca çalıştırılabilir .desktop dosyalarını başlatır.
                File.SetUnixFileMode(yol, File.GetUnixFileMode(yol)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                _logger.LogInformation("Masaüstü kısayolu oluşturuldu: {Yol}", yol);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Masaüstü kısayolu oluşturulamadı");
        }
    }

    /// <summary>
    /// Güncelleyicinin yeniden açtığı hedefin aynısı: varsa run-elravik.sh, yoksa programın
    /// kendisi ("dotnet Elravik.App.dll" ile çalışıyorsa o komut).
    /// </summary>
    private static string CalistirmaKomutu(string appDir)
    {
        // A launcher script beside the app files takes precedence whenever it is present.
        var betik = Path.Combine(appDir, "run-elravik.sh");
        if (File.Exists(betik)) return Tirnakla(betik);
        var exe = Environment.ProcessPath ?? Path.Combine(appDir, "Elravik.App");
        // When the app is started as "dotnet Elravik.App.dll", ProcessPath is the dotnet host, so
        // both the host and the dll are quoted into the command, e.g. "/usr/bin/dotnet"
        // "/opt/app/Elravik.App.dll".
        return Path.GetFileNameWithoutExtension(exe) == "dotnet"
            ? $"{Tirnakla(exe)} {Tirnakla(Path.Combine(appDir, "Elravik.App.dll"))}"
            : Tirnakla(exe);
    }

    /// <summary>.desktop Exec kuralı: argüman çift tırnakta, içindeki " ` $ \ kaçışlı.</summary>
    private static string Tirnakla(string s)
        => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
}
