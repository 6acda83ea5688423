/*
 * Checks a server manifest for a newer build of this module on the current platform. When one
 * exists, it downloads the ZIP into a pending folder, hashing it on the way, and writes a flag
 * file. A later call hands the ZIP to an updater script and shuts the app down. The flag file is
 * the shared state: its existence means an update is waiting, and its JSON carries the version,
 * ZIP path and SHA-256 for the apply step. The expected order is CheckForUpdateAsync, then
 * DownloadUpdateAsync with its result, then ApplyPendingUpdate or CheckAndApplyPendingOnStartup;
 * StartPeriodicCheck runs the first two silently on a timer.
 */
using Elravik.App.Configuration;
using Elravik.App.Models;
using Elravik.App.Services.Api;
using Elravik.Data;
using Elravik.Shared.Dtos;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Elravik.App.Services;

/// <summary>
/// Otomatik güncelleme servisi.
///
/// Akış:
/// 1. Sunucudan sürüm manifest'ini (VersionCheckUrl) indir
/// 2. Local versiyon ile karşılaştır
/// 3. Fark varsa ZIP'i pending_update/ altına indir
/// 4. update.pending flag yaz, kullanıcıya uyar
/// 5. Kullanıcı (veya otomatik) uygulamayı kapatınca güncelleme uygulanır
/// </summary>
public class UpdateService : IDisposable
{
    /// <summary>
    /// The downloaded ZIP lives under this folder, and CleanupPendingUpdate deletes the folder
    /// recursively, so anything else placed here is removed with it.
    /// </summary>
    private static readonly string PendingDir = Path.Combine(
        DbPaths.GetAppDataDirectory(), "pending_update");

    private static readonly string ZipPath = Path.Combine(PendingDir, "update.zip");
    /// <summary>
    /// The flag sits directly in the app data directory, outside PendingDir, so CleanupFlag can
    /// delete it alone and leave the ZIP for the updater script to read.
    /// </summary>
    private static readonly string FlagPath = Path.Combine(
        DbPaths.GetAppDataDirectory(), "update.pending");

    private readonly HttpClient _http;
    private readonly UpdaterSettings _settings;
    private readonly ILogger<UpdateService> _logger;
    /// <summary>
    /// Created once by StartPeriodicCheck; a non-null value is what keeps a second timer from being
    /// created.
    /// </summary>
    private Timer? _periodicTimer;
    /// <summary>
    /// 1 while a timer tick is checking or downloading, 0 otherwise; set with Interlocked.Exchange
    /// so an overlapping tick sees 1 and skips.
    /// </summary>
    private int _periyodikSuruyor;

    /// <summary>
    /// Raised only by CheckForUpdateAsync, and only when a newer downloadable version exists and no
    /// flag file is present yet.
    /// </summary>
    public event Action<UpdateCheckResult>? UpdateAvailable;
    /// <summary>
    /// Percent value; reported per chunk only when the response has a Content-Length, and a final
    /// 100 is raised after every finished download.
    /// </summary>
    public event Action<int>? DownloadProgressChanged;
    /// <summary>
    /// Carries the downloaded remote version, or an empty string when it was null; raised only
    /// after the flag file is written.
    /// </summary>
    public event Action<string>? UpdateDownloadedReady;
    /// <summary>
    /// Arguments are the message and its kind, which Bildir passes as "info", "success" or
    /// "warning".
    /// </summary>
    public event Action<string, string>? StatusMessageChanged;

    /// <summary>
    /// Holds the last warning until UyariGoruldu clears it, so a view opened later can still show
    /// it.
    /// </summary>
    public string? SonUyari { get; private set; }

    public void UyariGoruldu() => SonUyari = null;

    /// <summary>
    /// Every status message goes through here; only the warning kind is remembered in SonUyari, the
    /// others are only raised as events.
    /// </summary>
    private void Bildir(string message, string kind)
    {
        if (kind == "warning")
        {
            SonUyari = message;
        }

        StatusMessageChanged?.Invoke(message, kind);
    }

    public UpdateService(
        IHttpClientFactory factory,
        IOptions<UpdaterSettings> settings,
        ILogger<UpdateService> logger)
    {
        // Uses the named client "update", so its timeout and handlers come from the factory
        // registration for that name.
        _http = factory.CreateClient("update");
        _settings = settings.Value;
        _logger = logger;
    }

    /// <summary>"1.11.0+de807fe9ad29" -> "1.11.0". '+' sonrasındaki ek atılır.</summary>
    private static string Sadelestir(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            // Null or blank input becomes the lowest version, so comparisons treat it as older
            // than any real release.
            return "0.0.0.0";
        }
        var temiz = version.Trim();
        int artı = temiz.IndexOf('+');
        // artı > 0 keeps a string that starts with '+' unchanged; e.g. "2.0+build" gives "2.0",
        // while "+x" stays "+x".
        return artı > 0 ? temiz[..artı] : temiz;
    }

    /// <summary>
    /// Sürüm kaynağı sırası:
    /// 1: uygulama klasöründe <c>version.txt</c>
    /// 2: uygulama veri klasöründe <c>version.txt</c>
    /// 3: assembly AssemblyInformationalVersion veya assembly sürümü
    /// </summary>
    public static string GetLocalVersion()
    {
        // The trailing separator is trimmed so this path equals the app data path whenever both
        // point at the same folder.
        string appDirVersionFile = Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "version.txt");
        if (File.Exists(appDirVersionFile))
        {
            var t = File.ReadAllText(appDirVersionFile).Trim();
            // A blank file does not count; the search goes on with the next source.
            if (!string.IsNullOrWhiteSpace(t))
                return Sadelestir(t);
        }

        string appDataVersionFile = Path.Combine(DbPaths.GetAppDataDirectory(), "version.txt");
        // The second file is skipped when both locations resolve to the same path, so one file is
        // never read twice.
        if (appDataVersionFile != appDirVersionFile && File.Exists(appDataVersionFile))
        {
            var t = File.ReadAllText(appDataVersionFile).Trim();
            if (!string.IsNullOrWhiteSpace(t))
                return Sadelestir(t);
        }

        var asm = Assembly.GetEntryAssembly();
        var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? asm?.GetName().Version?.ToString();
        return Sadelestir(info);
    }

    public static bool IsNewerVersion(string localVersion, string remoteVersion)
    {
        try
        {
            var localClean = Sadelestir(localVersion);
            var remoteClean = Sadelestir(remoteVersion);
            // Version.Parse accepts 2 to 4 numeric parts; a pre-release suffix is left out, so
            // "1.11.0-beta" compares as 1.11.0.
            var local = Version.Parse(localClean.Split('-')[0]);
            var remote = Version.Parse(remoteClean.Split('-')[0]);
            return remote.CompareTo(local) > 0;
        }
        catch
        {
            // Reached when either string fails to parse; ordinal comparison then decides, e.g.
            // remote "v2" beats local "1.0" because 'v' sorts after '1'.
            return string.Compare(remoteVersion, localVersion, StringComparison.Ordinal) > 0;
        }
    }

    /// <summary>Sunucudan versiyon kontrolü yap</summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(bool silent = false)
    {
        if (!silent)
        {
            Bildir("Güncellemeler kontrol ediliyor...", "info");
        }
        try
        {
            // Any HTTP or network failure throws here and becomes an ErrorMessage result in the
            // catch below.
            var json = await _http.GetStringAsync(_settings.VersionCheckUrl);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // Case-insensitive matching lets the manifest use either camelCase or PascalCase keys.
            var data = JsonSerializer.Deserialize<AppVersionsResponse>(json, options);
            var platformKey = GetCurrentPlatformKey();
            var moduleName = _settings.ModuleName;

            // The manifest must have the shape Apps[module][platform] with a non-empty Version; a
            // missing level at any depth gives the same error result.
            if (data?.Apps == null ||
                !data.Apps.TryGetValue(moduleName, out var platformMap) ||
                !platformMap.TryGetValue(platformKey, out var info) ||
                string.IsNullOrEmpty(info.Version))
            {
                _logger.LogWarning("JSON'da platform bilgisi bulunamadı: {Module}/{Platform}", moduleName, platformKey);
                return new UpdateCheckResult { ErrorMessage = "Platform bilgisi bulunamadı" };
            }

            var localVersion = GetLocalVersion();
            bool isNew = IsNewerVersion(localVersion, info.Version);

            _logger.LogInformation("Versiyon kontrolü: yerel={Local} uzak={Remote} güncelleme={Update}",
                localVersion, info.Version, isNew);

            // A newer version without a download URL is reported as up to date, so callers never
            // get an available result they cannot download.
            if (!isNew || string.IsNullOrWhiteSpace(info.Url))
            {
                if (!silent)
                {
                    Bildir($"Güncel sürüm kullanılıyor (v{localVersion})", "success");
                }
                return new UpdateCheckResult
                {
                    IsUpdateAvailable = false,
                    LocalVersion = localVersion,
                    RemoteVersion = info.Version
                };
            }

            var updateResult = new UpdateCheckResult
            {
                IsUpdateAvailable = true,
                DownloadUrl = info.Url,
                RemoteVersion = info.Version,
                LocalVersion = localVersion,
                ExpectedSha256 = info.Sha256
            };
            // Once a flag exists the event is not raised again, although the returned result still
            // says an update is available.
            if (!HasPendingUpdate())
            {
                UpdateAvailable?.Invoke(updateResult);
            }
            return updateResult;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Güncelleme kontrolü başarısız");
            // Failures never propagate; callers, including the silent periodic one, see
            // IsUpdateAvailable as false.
            return new UpdateCheckResult { ErrorMessage = ex.Message };
        }
    }

    /// <summary>Güncellemeyi indir (ZIP olarak pending dizinine),
    /// indirilenin beklenen SHA256 ile eşleştiğini doğrula, flag yaz.
    /// Hash uyuşmazsa ZIP silinip hiç flag yazılmaz (bozuk update uygulanmaz).</summary>
    public async Task<bool> DownloadUpdateAsync(UpdateCheckResult result)
    {
        // A null URL means the result is not an available update, so there is nothing to download.
        if (result.DownloadUrl is null)
        {
            return false;
        }

        try
        {
            // CreateDirectory does nothing if the folder exists and recreates it after
            // CleanupPendingUpdate has removed it.
            Directory.CreateDirectory(PendingDir);
            Bildir("Güncelleme indiriliyor...", "info");
            _logger.LogInformation("İndirme başlıyor: {Url}", result.DownloadUrl);

            // İndirirken SHA256 da hesapla — dosya dışarı yazılır, geriye
            // dönüp okumaya gerek kalmadan doğrulama yapılır.
            long downloaded = 0;
            string actualHash;

            // ResponseHeadersRead streams the body in chunks instead of buffering the whole ZIP in
            // memory.
            using (var response = await _http.GetAsync(result.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // -1 marks an unknown length and turns off per-chunk progress.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    // FileMode.Create truncates any ZIP left behind by an earlier attempt.
                    await using (var fileOut = new FileStream(ZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                    {
                        var buffer = new byte[81920];
                        int bytesRead;

                        while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                        {
                            await fileOut.WriteAsync(buffer.AsMemory(0, bytesRead));
                            hasher.AppendData(buffer, 0, bytesRead);
                            downloaded += bytesRead;
                            if (totalBytes > 0)
                            {
                                // Worked example: 40,960 of 163,840 bytes gives 25; multiplying
                                // before dividing keeps integer precision.
                                DownloadProgressChanged?.Invoke((int)(downloaded * 100 / totalBytes));
                            }
                        }
                    }

                    // Lowercase hex is the form VerifyDownloadHash compares with and the form
                    // stored in the flag.
                    actualHash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                }
            }

            DownloadProgressChanged?.Invoke(100);
            _logger.LogInformation("İndirme tamamlandı: {KB} KB, SHA256={Hash}",
                downloaded / 1024, actualHash);

            // The flag is written only after this check passes, so a ZIP that failed verification
            // never becomes pending.
            if (!VerifyDownloadHash(result.ExpectedSha256, actualHash))
            {
                TryDeleteZip();
                return false;
            }

            // Flag oluştur
            await File.WriteAllTextAsync(FlagPath, JsonSerializer.Serialize(new
            {
                version = result.RemoteVersion,
                zipPath = ZipPath,
                sha256 = actualHash,
                downloadedAt = DateTime.Now.ToString("O")
            }));

            Bildir("İndirildi", "success");
            _logger.LogInformation("Pending flag yazıldı: v{Version}", result.RemoteVersion);

            UpdateDownloadedReady?.Invoke(result.RemoteVersion ?? "");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "İndirme hatası");
            // Sent as a warning, so the message also stays in SonUyari.
            Bildir($"⚠ İndirme hatası: {ex.Message}", "warning");
            return false;
        }
    }

    /// <summary>İndirilen dosyanın beklenen SHA256 hash'i ile eşleştiğini doğrula.
    /// Manifestte hash yoksa (expected null/boş): ayar geriye uyumlu gevşek modda
    /// ise kabul eder, sert modda reddeder.</summary>
    private bool VerifyDownloadHash(string? expected, string actual)
    {
        // RequireHashVerification only matters when the manifest has no hash; a hash that is given
        // is always compared.
        if (string.IsNullOrWhiteSpace(expected))
        {
            if (_settings.RequireHashVerification)
            {
                _logger.LogError("Manifestte SHA256 yok ve doğrulama zorunlu — güncelleme reddedildi");
                Bildir("⚠ Güncelleme doğrulanamadı, iptal edildi", "warning");
                return false;
            }

            _logger.LogWarning("Manifestte SHA256 yok — bütünlük doğrulaması atlandı, yalnızca HTTPS güvenliğine güveniliyor");
            return true;
        }

        // Brings the manifest value into the same form as actual; e.g. "AB-CD EF" becomes
        // "abcdef".
        var normalized = expected.Replace("-", "").Replace(" ", "").Trim().ToLowerInvariant();
        if (string.Equals(normalized, actual, StringComparison.Ordinal))
        {
            _logger.LogInformation("SHA256 doğrulaması başarılı");
            return true;
        }

        _logger.LogError("SHA256 UYUŞMAZLIĞI — beklenen={Expected} indirilen={Actual}", normalized, actual);
        Bildir("⚠ Güncelleme dosyası doğrulanamadı, iptal edildi", "warning");
        return false;
    }

    /// <summary>
    /// Rehashes the ZIP as it is on disk when the update is applied, reading the whole file in one
    /// pass.
    /// </summary>
    private static string ComputeFileSha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// A failed delete is only logged; the caller still returns false, and because no flag was
    /// written the ZIP is never applied.
    /// </summary>
    private void TryDeleteZip()
    {
        try
        {
            if (File.Exists(ZipPath))
            {
                File.Delete(ZipPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Doğrulanamayan ZIP silinemedi");
        }
    }

    /// <summary>Pending güncelleme var mı?</summary>
    public bool HasPendingUpdate() => File.Exists(FlagPath);

    /// <summary>Bekleyen güncellemenin versiyonunu oku</summary>
    public string? GetPendingVersion()
    {
        if (!HasPendingUpdate())
            return null;
        try
        {
            // A read or parse failure or a missing version key yields null instead of an
            // exception.
            var json = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(FlagPath));
            return json.GetProperty("version").GetString();
        }
        catch { return null; }
    }

    /// <summary>
    /// Başlangıçta çağrılır: pending güncelleme varsa uygular.
    /// </summary>
    public bool CheckAndApplyPendingOnStartup()
    {
        // With no flag nothing happens; with one, the updater is started and this process is asked
        // to shut down.
        if (!HasPendingUpdate())
            return false;
        _logger.LogInformation("Başlangıçta pending güncelleme bulundu");
        return ApplyPendingUpdate();
    }

    /// <summary>
    /// Bekleyen güncellemeyi uygula (yeni process ile), ardından uygulamayı kapat.
    /// </summary>
    public bool ApplyPendingUpdate()
    {
        if (!HasPendingUpdate())
        {
            _logger.LogWarning("ApplyPendingUpdate: pending flag yok");
            return false;
        }

        try
        {
            // A missing zipPath or version key throws, and the catch below then clears the pending
            // state.
            var json = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(FlagPath));
            string zipPath = json.GetProperty("zipPath").GetString()!;
            string version = json.GetProperty("version").GetString()!;

            // A flag whose ZIP is gone can never be applied, so both the flag and the folder are
            // removed to stop repeated attempts.
            if (!File.Exists(zipPath))
            {
                _logger.LogWarning("ZIP dosyası bulunamadı, flag temizleniyor: {Path}", zipPath);
                CleanupPendingUpdate();
                return false;
            }

            // İndirme sonrası değişmiş olabilecek ZIP'i son kez doğrula
            string? expectedSha = json.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;
            // A flag without sha256 skips this step; otherwise the file now on disk must match
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(expectedSha))
            {
                string actualSha = ComputeFileSha256(zipPath);
                if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError("Bekleyen ZIP indirmeden sonra değişmiş — beklenen={Expected} mevcut={Actual}. Güncelleme iptal edildi", expectedSha, actualSha);
                    Bildir("⚠ Güncelleme dosyası bozulmuş, iptal edildi", "warning");
                    CleanupPendingUpdate();
                    return false;
                }
                _logger.LogInformation("Bekleyen ZIP bütünlüğü doğrulandı");
            }

            // Sürüm komut satırına eklenir; yalnızca güvenli karakterlere izin ver
            if (version is not null &&
                version.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '+' or '_')))
            {
                // Only ASCII letters, digits and . - + _ pass; any other character, such as a
                // quote, could end the quoted argument it is placed in.
                _logger.LogWarning("Bekleyen güncellemenin sürümü geçersiz, flag temizleniyor");
                CleanupPendingUpdate();
                return false;
            }

            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // The script is chosen by platform and must already be present in the app directory.
            string updaterName = isWindows ? "update.bat" : "updater.sh";
            string updaterPath = Path.Combine(appDir, updaterName);

            // Güncelleyici betik uygulama klasöründe var mı
            if (!File.Exists(updaterPath))
            {
                _logger.LogWarning("{Updater} bulunamadı, flag temizleniyor: {Path}", updaterName, updaterPath);
                CleanupPendingUpdate();
                return false;
            }

            // Linux'ta varsa başlatma betiği yeniden açılır
            string exePath;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                string runScript = Path.Combine(appDir, "run-elravik.sh");
                // On Linux the updater is given the start script to relaunch when one exists,
                // otherwise the current process path.
                exePath = File.Exists(runScript)
                    ? runScript
                    : Environment.ProcessPath ?? Path.Combine(appDir, "Elravik.App");
            }
            else
            {
                exePath = Environment.ProcessPath ?? Path.Combine(appDir, "Elravik.App.exe");
            }

            // Windows'ta bat dosyasını %TEMP%'e kopyala (self-overwrite koruması)
            string updaterToRun = updaterPath;
            // cmd runs the temp copy rather than the one in appDir, so the script can replace
            // appDir contents, including update.bat itself.
            if (isWindows)
            {
                string tempBat = Path.Combine(Path.GetTempPath(), "elravik-update.bat");
                File.Copy(updaterPath, tempBat, overwrite: true);
                updaterToRun = tempBat;
            }

            _logger.LogInformation("Güncelleme uygulanıyor: v{Version} dir={Dir} zip={Zip}", version, appDir, zipPath);

            // Flag'i hemen sil (bir sonraki açılışta tekrar denemesin)
            CleanupFlag();

            // Güncelleyiciyi ayrı process olarak başlat
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            if (isWindows)
            {
                // Argümanlar: <zip> <dir> <exe> <sürüm>
                psi.FileName = "cmd.exe";
                // cmd /c strips the outer pair of quotes around the whole command, which leaves
                // each of the four arguments separately quoted.
                psi.Arguments = $"/c \"\"{updaterToRun}\" \"{zipPath}\" \"{appDir}\" \"{exePath}\" \"{version}\"\"";
            }
            else
            {
                psi.FileName = "/bin/bash";
                // The script is passed to bash, so it does not need execute permission.
                psi.Arguments = $"\"{updaterToRun}\" \"{zipPath}\" \"{appDir}\" \"{exePath}\" \"{version}\"";
            }

            // If this throws, the flag is already gone and the catch also deletes the pending
            // folder, so the next startup does not retry.
            Process.Start(psi);
            _logger.LogInformation("Güncelleme için uygulama kapatılıyor");

            // Avalonia'yı nazikçe kapat
            Dispatcher.UIThread.Post(() =>
            {
                (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.Shutdown();
            });

            // True means the updater was started and shutdown was queued, not that any files have
            // been replaced yet.
            return true;
        }
        catch (Exception ex)
        {
            // Failures in reading, hashing, copying or starting all end here, with the pending
            // state removed.
            _logger.LogError(ex, "Güncelleme uygulama hatası — flag temizleniyor");
            CleanupPendingUpdate();
            return false;
        }
    }

    /// <summary>Sadece flag dosyasını sil (process zaten kapanıyor demek)</summary>
    private void CleanupFlag()
    {
        // PendingDir is left in place because the updater script still reads the ZIP from it.
        try
        {
            if (File.Exists(FlagPath))
            {
                File.Delete(FlagPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Flag silinemedi");
        }
    }

    /// <summary>Flag dosyasını ve bekleyen güncelleme klasörünü sil</summary>
    public void CleanupPendingUpdate()
    {
        // Errors are logged and swallowed; if deleting the flag throws, the folder delete is not
        // attempted.
        try
        {
            if (File.Exists(FlagPath))
            {
                File.Delete(FlagPath);
            }

            if (Directory.Exists(PendingDir))
            {
                Directory.Delete(PendingDir, recursive: true);
            }

            _logger.LogInformation("Hatalı güncelleme dosyaları temizlendi");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Temizlik hatası");
        }
    }

    /// <summary>Periyodik güncelleme kontrolü — ayarlanan aralıkla sessiz check</summary>
    public void StartPeriodicCheck()
    {
        if (_periodicTimer != null)
        {
            // Zaten çalışıyor — çift timer oluşturma
            return;
        }

        // One minute is the floor; e.g. a setting of 0 or less gives 60,000 ms, and 15 minutes
        // gives 900,000 ms.
        int intervalMs = Math.Max(60_000, _settings.UpdateCheckIntervalMinutes * 60_000);

        _periodicTimer = new Timer(async _ =>
        {
            // Runs silently; CheckForUpdateAsync and DownloadUpdateAsync catch their own
            // exceptions, so none escape this timer callback. A tick that comes while the previous
            // one still checks or downloads is skipped, so two downloads never write one ZIP.
            if (Interlocked.Exchange(ref _periyodikSuruyor, 1) == 1) return;
            try
            {
                var result = await CheckForUpdateAsync(silent: true);
                // The flag is checked again so a ZIP that is already pending is not downloaded a
                // second time.
                if (result.IsUpdateAvailable && !HasPendingUpdate())
                {
                    // Arka planda indir
                    await DownloadUpdateAsync(result);
                }
            }
            finally
            {
                // The reset sits in finally so that no outcome of the tick can leave every later
                // tick skipping.
                _periyodikSuruyor = 0;
            }
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(intervalMs));

        // The logged value is the raw setting, not the clamped interval.
        _logger.LogInformation("Periyodik güncelleme kontrolü başlatıldı ({Min} dk)",
            _settings.UpdateCheckIntervalMinutes);
    }

    /// <summary>Stops the periodic check.</summary>
    public void Dispose() => _periodicTimer?.Dispose();

    /// <summary>
    /// Any OS other than Windows and macOS, Linux included, maps to the manifest key "pardus".
    /// </summary>
    private static string GetCurrentPlatformKey() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "windows"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? "macos"
            : "pardus";
}
