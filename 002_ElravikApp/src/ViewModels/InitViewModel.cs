/*
 * Runs the startup screen. It prepares the database schema, applies any pending update, makes sure
 * the desktop shortcut exists, runs the day-end cleanup once per instance, and loads the token and
 * settings into the shared session. It then opens the home view, after a time-limited automatic
 * sync, or opens the settings view. Failures are reported through StatusText and HasError, and a
 * schema failure also turns on CanResetDatabase. Two commands guarded by IsRecovering rerun
 * InitAsync, and the reset command first moves the database file and its companion files aside
 * under a timestamped name.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Elravik.App.Services;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Elravik.App.Views;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elravik.App.ViewModels;

public partial class InitViewModel : ViewModelBase
{
    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly ITokenProvider _tokenProvider;
    private readonly UpdateService _updateService;
    private readonly DesktopShortcutService _shortcutService;
    private readonly GunlukSifirlamaService _gunlukSifirlama;
    private readonly SenkronService _senkron;
    private readonly AppSession _session;
    private readonly INavigationService _nav;
    private readonly ILogger<InitViewModel> _logger;

    /// <summary>Gün sonu temizliği program açılışında bir kez yapılır ("Yeniden dene" tekrarlamaz).</summary>
    private bool _gunSonuTemizlendi;

    /// <summary>Açılış otomatik senkronizasyonu üst sınırı — aşılırsa offline veriyle devam edilir.</summary>
    private static readonly TimeSpan SenkronAcilisSiniri = TimeSpan.FromSeconds(90);

    [ObservableProperty] private string _statusText = "Başlatılıyor...";
    [ObservableProperty] private bool _hasError = false;
    /// <summary>
    /// Becomes true only when the schema step fails, and stays true after the outer catch, which
    /// does not clear it.
    /// </summary>
    [ObservableProperty] private bool _canResetDatabase = false;
    /// <summary>
    /// Stops either recovery command from starting while the other is running.
    /// </summary>
    [ObservableProperty] private bool _isRecovering = false;

    /// <summary>Çerçeve kartındaki alt yazı — kontrol sürümü (örn. "Sürüm 26.11.2.6").</summary>
    public string VersionText => "Sürüm " + UpdateService.GetLocalVersion();

    public InitViewModel(
        IDbContextFactory<ElravikDbContext> factory,
        ITokenProvider tokenProvider,
        UpdateService updateService,
        DesktopShortcutService shortcutService,
        GunlukSifirlamaService gunlukSifirlama,
        SenkronService senkron,
        AppSession session,
        INavigationService nav,
        ILogger<InitViewModel> logger)
    {
        _factory = factory;
        _tokenProvider = tokenProvider;
        _updateService = updateService;
        _shortcutService = shortcutService;
        _gunlukSifirlama = gunlukSifirlama;
        _senkron = senkron;
        _session = session;
        _nav = nav;
        _logger = logger;
    }

    /// <summary>
    /// Steps run in order: schema, update check, shortcut, cleanup, session, then navigation. Any
    /// exception that escapes a step lands in the outer catch, which shows its message and stops
    /// before any navigation.
    /// </summary>
    public async Task InitAsync()
    {
        HasError         = false;
        CanResetDatabase = false;

        try
        {
            // 1. Veritabanı hazır mı?
            StatusText = "Veritabanı hazırlanıyor...";
            try
            {
                await using var ctx = await _factory.CreateDbContextAsync();
                var sonuc = await DatabaseInitializer.InitializeAsync(ctx);
                _logger.LogInformation("Veritabanı şeması hazır: {Sonuc}", sonuc);
            }
            catch (Exception vtEx)
            {
                _logger.LogError(vtEx, "Veritabanı hazırlanamadı");
                // Set before rethrowing so the outer catch reports the error while the reset
                // option stays available.
                CanResetDatabase = true;
                throw;
            }

            // 2. Güncelleme kontrol: bekleyen güncelleme uygulandıysa devam edilmez.
            StatusText = "Güncelleme kontrol ediliyor...";
            // A true result ends the method with no navigation, leaving the update message on
            // screen.
            if (_updateService.CheckAndApplyPendingOnStartup())
                return;

            // 2b. Masaüstü kısayolu
            _shortcutService.EnsureDesktopShortcut();

            // 2c. Gün sonu temizliği: bugüne ait olmayan kumanda atamaları ve "gelmedi" işaretleri
            // düşer. Hata fırlatmaz (başarısızlık loglanır).
            if (!_gunSonuTemizlendi)
            {
                // Set before the await, so a later rerun skips the cleanup even if this call does
                // not complete.
                _gunSonuTemizlendi = true;
                await _gunlukSifirlama.EskiGunuTemizleAsync();
            }

            // 3. Oturum kontrolü
            StatusText = "Oturum kontrol ediliyor...";
            await _tokenProvider.LoadFromDbAsync();

            await using var ctx2 = await _factory.CreateDbContextAsync();
            var setting = await ctx2.Settings.FirstOrDefaultAsync();
            // Stored even when null, while the joystick serial is only overwritten when a setting
            // row exists, so an earlier value is kept otherwise.
            _session.CurrentSetting = setting;
            if (setting is not null)
                _session.TeacherJoystickSerial = setting.JoystickSerialNumber; // Cihaz kimliği (joystick UID)
            await Task.Delay(800); // splash'ı göster

            // Home needs three things: a non-empty token, a token expiry later than now, and
            // either no EndDate or an EndDate in the future. For example, a token valid until
            // tomorrow with an EndDate of yesterday leads to SettingsView.
            if (!string.IsNullOrEmpty(_tokenProvider.GetToken())
                && _tokenProvider.GetTokenExpire() > DateTime.Now
                && (setting?.EndDate == null || setting.EndDate > DateTime.Now))
            {
                // Açılışta da bir kez otomatik senkronizasyon (sınırlı süreyle —
                // asla uygulamayı takmasın; aşılırsa offline veriyle devam edilir).
                if (setting?.SchoolId is int sid && sid > 0)
                {
                    StatusText = "Veriler senkronize ediliyor...";
                    try
                    {
                        // The source cancels itself after the limit, which surfaces as
                        // OperationCanceledException. That and any other sync failure are only
                        // logged, so navigation to HomeView still happens.
                        using var senkronCts = new CancellationTokenSource(SenkronAcilisSiniri);
                        await _senkron.FullPullAsync(sid, senkronCts.Token, press: false);
                        _logger.LogInformation("Açılış otomatik senkronizasyon tamamlandı");
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogWarning("Açılış senkronizasyonu {Saniye} sn içinde bitmedi — offline veriyle devam",
                            SenkronAcilisSiniri.TotalSeconds);
                    }
                    catch (Exception senkronEx)
                    {
                        _logger.LogWarning(senkronEx, "Açılış senkronizasyonu başarısız — offline veriyle devam");
                    }
                }

                _nav.NavigateTo<HomeView>();
            }
            else
            {
                _nav.NavigateTo<SettingsView>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Init hatası");
            StatusText = ex.Message;
            HasError = true;
        }
    }

    [RelayCommand]
    private async Task YenidenDene()
    {
        // A repeated press while a recovery is running is ignored.
        if (IsRecovering)
            return;

        IsRecovering = true;
        try
        {
            // InitAsync catches its own errors, so the finally block only has to release the
            // guard.
            await InitAsync();
        }
        finally
        {
            IsRecovering = false;
        }
    }

    [RelayCommand]
    private async Task VeritabaniniYenile()
    {
        if (IsRecovering)
            return;

        IsRecovering = true;
        try
        {
            StatusText = "Veritabanı yenileniyor...";

            // Açık bağlantı havuzlarını kapat (EF Core 10 + winsqlite3 kilit sorunu).
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            var path = Elravik.Data.DbPaths.GetDatabasePath();
            // The stamp is appended after ".bozuk-", so a file named path plus "-wal" is renamed
            // to path plus "-wal.bozuk-" plus the yyyyMMdd-HHmmss stamp.
            var damga = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            // Veritabanı dosyası + -wal/-shm/-journal kenara alınır.
            var tasinan = 0;
            // The empty suffix stands for the main database file itself. Files that do not exist
            // are skipped and not counted.
            foreach (var ek in new[] { "", "-wal", "-shm", "-journal" })
            {
                var kaynak = path + ek;
                if (File.Exists(kaynak))
                {
                    File.Move(kaynak, kaynak + ".bozuk-" + damga);
                    tasinan++;
                }
            }

            _logger.LogWarning("Kullanılamaz veritabanı kenara alındı ({Count} dosya): {Yol}.bozuk-{Damga}",
                tasinan, path, damga);

            HasError = false;
            CanResetDatabase = false;
            // Starts initialization again with no database file at the original path.
            await InitAsync();
        }
        catch (Exception ex)
        {
            // Mostly catches failures in the pool-clearing and file-moving steps, since InitAsync
            // handles its own exceptions.
            _logger.LogError(ex, "Veritabanı yenilenemedi");
            StatusText = "Veritabanı yenilenemedi: " + ex.Message;
            HasError = true;
        }
        finally
        {
            IsRecovering = false;
        }
    }
}
