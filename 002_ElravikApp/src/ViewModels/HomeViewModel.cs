/*
 * Home screen view model that shows the institution, the app version, the receiver connection and
 * the last sync time, and turns update-service events into status, progress and install-prompt
 * properties. The view calls AttachAlici to subscribe to KumandaService and UpdateService events
 * and DetachAlici to unsubscribe. Update handlers post their property changes to the UI thread.
 * Status messages hide on timers, and a shared counter lets only the newest timer hide them.
 * Commands navigate to other views, run a manual full sync guarded by IsSyncing, and shut the
 * desktop app down after a confirmation.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elravik.App.Models;
using Elravik.App.Services;
using Elravik.App.Views;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elravik.App.ViewModels;

public partial class HomeViewModel : ViewModelBase
{
    private readonly INavigationService _nav;
    private readonly KumandaService _kumanda;
    private readonly SenkronService _senkron;
    private readonly UpdateService _update;
    private readonly AppSession _session;
    private readonly ILogger<HomeViewModel> _logger;

    // Kullanıcının "Daha sonra" dediği sürüm (bu sürüm için prompt bir daha çıkmaz).
    // AppSession'da tutulur, ViewModel yeniden oluşturulsa bile unutulmaz.
    private string? DismissedVersion
    {
        get => _session.DismissedUpdateVersion;
        set => _session.DismissedUpdateVersion = value;
    }

    [ObservableProperty]
    private string _kurumText = "Kurum: -";

    [ObservableProperty]
    private string _versionText = string.Empty;

    [ObservableProperty]
    private bool _senkronYapildi = false;

    [ObservableProperty]
    private string _senkronText = "Henüz senkron yapılmadı";

    [ObservableProperty]
    private bool _isSyncing = false;

    [ObservableProperty]
    private bool _aliciBagliMi = false;

    [ObservableProperty]
    private string _aliciStatusText = "Alıcı Bağlı Değil";

    [ObservableProperty]
    private string _updateStatusText = string.Empty;

    [ObservableProperty]
    private bool _updateStatusVisible = false;

    [ObservableProperty]
    private bool _updateProgressVisible = false;

    [ObservableProperty]
    private int _updateProgressPercent = 0;

    [ObservableProperty]
    private string _installPromptText = string.Empty;

    [ObservableProperty]
    private bool _installPromptVisible = false;

    [ObservableProperty]
    private string _toastText = string.Empty;

    [ObservableProperty]
    private bool _toastVisible = false;

    [ObservableProperty]
    private bool _kapatOnayVisible = false;

    /// <summary>
    /// Each HideUpdateStatusAfterAsync call increments this counter and captures the new value. A
    /// timer hides the status only if its captured value still matches, so only the most recently
    /// started timer takes effect.
    /// </summary>
    private int _gizlemeSirasi = 0;

    public HomeViewModel(INavigationService nav, KumandaService kumanda, SenkronService senkron, UpdateService update, AppSession session, ILogger<HomeViewModel> logger)
    {
        _nav = nav;
        _kumanda = kumanda;
        _senkron = senkron;
        _update = update;
        _session = session;
        _logger = logger;

        // A null CurrentSetting or an empty school name both give "Kurum: -".
        var school = _session.CurrentSetting?.SchoolName;
        KurumText = string.IsNullOrEmpty(school) ? "Kurum: -" : $"Kurum: {school}";
        // Build metadata after '+' is dropped, so the label shows only the plain version.
        VersionText = $"Version: {CleanVersion(UpdateService.GetLocalVersion())}";

        // The constructor reads these values once; live receiver updates arrive only after
        // AttachAlici subscribes to StateChanged.
        RefreshAliciStatus();
        RefreshSenkronDurum();
    }

    private void RefreshSenkronDurum()
    {
        var lastSync = _session.LastSyncAt;
        // A null LastSyncAt counts as no sync yet. Otherwise only hours and minutes are shown, for
        // example 14:05.
        SenkronYapildi = lastSync != null;
        SenkronText = lastSync != null ? $"Son senkron: {lastSync:HH:mm}" : "Henüz senkron yapılmadı";
    }

    /// <summary>
    /// HomeView açıldığında çağrılır — Alıcı ve güncelleme event'lerine abone olur.
    /// </summary>
    public void AttachAlici()
    {
        // Attach and detach calls must be paired. Attaching twice adds every handler twice, so
        // each event would then run its handler twice.
        _kumanda.StateChanged += OnStateChanged;
        _update.UpdateAvailable += OnUpdateAvailable;
        _update.DownloadProgressChanged += OnUpdateProgress;
        _update.UpdateDownloadedReady += OnUpdateDownloaded;
        _update.StatusMessageChanged += OnUpdateStatusMessage;
        RefreshAliciStatus();
        RefreshSenkronDurum();

        // Daha önce indirilmiş bekleyen bir güncelleme varsa ve aynı sürüm
        // "Daha sonra" ile reddedilmediyse kurulum sorulur.
        var pending = _update.GetPendingVersion();
        // Both sides are compared in cleaned form. A pending "1.4.0+abc" becomes "1.4.0", so an
        // earlier "Daha sonra" for "1.4.0" suppresses the prompt.
        if (!string.IsNullOrEmpty(pending) && CleanVersion(pending) != DismissedVersion)
        {
            ShowInstallPrompt(pending);
        }

        // Henüz gösterilmemiş bir UpdateService uyarısı (UpdateService.SonUyari)
        // varsa aynı şekilde gösterilir.
        var pendingWarning = _update.SonUyari;
        if (!string.IsNullOrEmpty(pendingWarning))
        {
            // Going through ShowUpdateStatus with "warning" calls UyariGoruldu and starts the
            // 15-second hide timer.
            ShowUpdateStatus(pendingWarning, "warning");
        }
    }

    public void DetachAlici()
    {
        _kumanda.StateChanged -= OnStateChanged;
        _update.UpdateAvailable -= OnUpdateAvailable;
        _update.DownloadProgressChanged -= OnUpdateProgress;
        _update.UpdateDownloadedReady -= OnUpdateDownloaded;
        _update.StatusMessageChanged -= OnUpdateStatusMessage;
    }

    private void OnStateChanged() => RefreshAliciStatus();

    private void OnUpdateAvailable(UpdateCheckResult result)
    {
        // Post queues these property changes onto the UI thread, so bound properties change there
        // whichever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateStatusText = $"Yeni sürüm bulundu (v{CleanVersion(result.RemoteVersion)}), indiriliyor...";
            // Progress restarts at 0 for each newly found version.
            UpdateProgressPercent = 0;
            UpdateProgressVisible = true;
            UpdateStatusVisible = true;
        });
    }

    private void OnUpdateProgress(int percent)
    {
        Dispatcher.UIThread.Post(() =>
        {
            UpdateProgressPercent = percent;
            UpdateStatusText = $"Güncelleme indiriliyor... %{percent}";
            UpdateProgressVisible = true;
            UpdateStatusVisible = true;
        });
    }

    private void OnUpdateStatusMessage(string message, string kind)
    {
        Dispatcher.UIThread.Post(() => ShowUpdateStatus(message, kind));
    }

    private void ShowUpdateStatus(string message, string kind)
    {
        UpdateStatusText = message;
        UpdateStatusVisible = true;
        // Only "warning" and "success" hide the progress bar. Any other kind, such as an info
        // message, leaves it as it was.
        if (kind is "warning" or "success")
        {
            UpdateProgressVisible = false;  // indirme bitti veya uyarı
        }
        // Uyarılar 15sn, Info/Success 5sn sonra gizlenir.
        if (kind == "warning")
        {
            // Kullanıcının gördüğü bu uyarı tüketilir — bir sonraki
            // açılışta aynı mesaj yeniden çıkmasın.
            _update.UyariGoruldu();
            _logger.LogWarning("Guncelleme uyarisi kullaniciya gosterildi: {Mesaj}", message);
        }
        // The timer is started without awaiting it, so this method returns at once. A warning
        // waits 15000 ms; every other kind waits 5000 ms.
        _ = HideUpdateStatusAfterAsync(kind == "warning" ? 15000 : 5000);
    }

    private void OnUpdateDownloaded(string version)
    {
        Dispatcher.UIThread.Post(() =>
        {
            UpdateProgressVisible = false;
            UpdateStatusText = $"İndirildi: v{CleanVersion(version)}";
            // This 4-second timer hides only the status line. The install prompt shown next stays
            // until the user answers it.
            _ = HideUpdateStatusAfterAsync(4000);
            ShowInstallPrompt(version);
        });
    }

    private void ShowInstallPrompt(string version)
    {
        var clean = CleanVersion(version);
        // The comparison uses the cleaned version, the same form InstallLater stores.
        if (DismissedVersion == clean)
        {
            return;  // kullanıcı bu sürüm için "Daha sonra" demiş
        }
        InstallPromptText = $"Yeni sürüm v{clean} indirildi. Yüklensin mi?";
        InstallPromptVisible = true;
    }

    /// <summary>
    /// Null or empty gives "?". "2.1.0+sha" gives "2.1.0", and a string without '+' comes back
    /// unchanged.
    /// </summary>
    private static string CleanVersion(string? v) => string.IsNullOrEmpty(v) ? "?" : v.Split('+')[0];

    [RelayCommand]
    private void InstallNow()
    {
        InstallPromptVisible = false;
        UpdateStatusText = "Güncelleme uygulanıyor, uygulama yeniden başlatılıyor...";
        UpdateProgressVisible = false;  // indirme ilerlemesi gizlenir
        UpdateStatusVisible = true;
        _logger.LogInformation("Kullanıcı 'Yükle' onayladı, ApplyPendingUpdate çağrılıyor");
        // The UI state is set before ApplyPendingUpdate is called, so the restart message is
        // already in place when the update is applied.
        _update.ApplyPendingUpdate();
    }

    [RelayCommand]
    private void InstallLater()
    {
        // The version is re-read from UpdateService rather than taken from the prompt text. If
        // nothing is pending, "?" is stored.
        DismissedVersion = CleanVersion(_update.GetPendingVersion());
        InstallPromptVisible = false;
    }

    private async Task HideUpdateStatusAfterAsync(int ms)
    {
        // Suppose message A starts a timer with value 1, and message B starts one with value 2
        // before A's delay ends. A's callback then sees 2 != 1 and returns, and only B's timer
        // hides the status.
        var sira = ++_gizlemeSirasi;   // yeni bir mesaj geldiyse eski zamanlayıcı kendi kendine iptal olur
        await Task.Delay(ms);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (sira != _gizlemeSirasi)
            {
                return;  // bu arada yeni bir mesaj geldi — onu koru
            }
            // While the download progress bar is visible, the status line stays shown even after
            // its timer ends.
            if (!UpdateProgressVisible)
            {
                UpdateStatusVisible = false;
            }
        });
    }

    private void RefreshAliciStatus()
    {
        // Both properties come from the same IsOpen read path, so the flag and the text agree.
        AliciBagliMi = _kumanda.IsOpen;
        AliciStatusText = _kumanda.IsOpen ? "Alıcı Bağlı" : "Alıcı Bağlı Değil";
    }

    [RelayCommand]
    private void SoruCoz() => _nav.NavigateTo<TestSelectView>();

    [RelayCommand]
    private void KumandaDagit()
    {
        // The assignment mode flag is set on the shared session before navigating.
        _session.IsKumandaAtamaModu = true;
        _nav.NavigateTo<SelectClassroomView>();
    }

    [RelayCommand]
    private void Raporlar() => _nav.NavigateTo<ReportsView>();

    [RelayCommand]
    private void Ayarlar() => _nav.NavigateTo<SettingsView>();

    [RelayCommand]
    private async Task Senkronize()
    {
        // This guard ignores a second tap while a sync is running. IsSyncing is reset only in the
        // finally block.
        if (IsSyncing) return;
        if (_session.CurrentSetting == null)
        {
            await ShowToastAsync("Oturum yok. Önce giriş yapın.");
            return;
        }

        IsSyncing = true;
        try
        {
            // With autoHide false, this toast stays up until a later toast replaces its text.
            await ShowToastAsync("Senkronize ediliyor...", false);
            // The pull runs with CancellationToken.None, so it cannot be cancelled from this
            // screen.
            await _senkron.FullPullAsync(_session.CurrentSetting.SchoolId, CancellationToken.None);
            // The label is re-read from the session's LastSyncAt, so it changes only if the pull
            // updated that value.
            RefreshSenkronDurum();
            await ShowToastAsync($"Senkron tamam — {DateTime.Now:HH:mm:ss}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manuel senkron hatası");
            // Any exception ends up as a toast showing its message, and the finally block still
            // clears IsSyncing.
            await ShowToastAsync($"Hata: {ex.Message}");
        }
        finally
        {
            IsSyncing = false;
        }
    }

    [RelayCommand]
    private void Kapat() => KapatOnayVisible = true;

    [RelayCommand]
    private void KapatOnayHayir() => KapatOnayVisible = false;

    [RelayCommand]
    private void KapatOnayEvet()
    {
        KapatOnayVisible = false;
        _logger.LogInformation("Kullanıcı onayıyla uygulama kapatılıyor");
        // Desktop lifetime üzerinden düzgün kapanış.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Shutdown runs only under the classic desktop lifetime. Under any other lifetime,
            // only the confirmation is hidden.
            desktop.Shutdown(0);
        }
    }

    private async Task ShowToastAsync(string text, bool autoHide = true, int ms = 3000)
    {
        // By default the toast hides after 3000 ms. It hides by clearing ToastVisible, whatever
        // toast is showing at that moment.
        ToastText = text;
        ToastVisible = true;
        if (!autoHide) return;
        await Task.Delay(ms);
        ToastVisible = false;
    }
}
