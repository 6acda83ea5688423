/*
 * View model for a settings screen that signs a user in, keeps the returned session and shows it,
 * and signs the user out. Login calls IAuthApi, writes the result as the only Setting row, hands
 * the token to ITokenProvider and the shared AppSession, then runs a full pull through
 * SenkronService before it navigates home. Logout has two steps: CikisYap counts answers that are
 * not yet transferred and opens a confirmation, and CikisOnayEvet clears the token and session
 * state. The screen also lists serial ports, opens and closes the receiver through KumandaService,
 * and mirrors its state through events wired by AttachKumanda and DetachKumanda. It can also check
 * for an update and download it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.App.Configuration;
using Microsoft.Extensions.Options;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.Utilities;
using Elravik.App.Views;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Elravik.Shared.Dtos;

namespace Elravik.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly IAuthApi _auth;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly KumandaService _kumanda;
    private readonly SenkronService _senkron;
    private readonly UpdateService _update;
    /// <summary>
    /// The shared session is read directly by the computed properties below. They raise no
    /// notifications of their own, so OturumBilgisiniYenile must run after the session changes.
    /// </summary>
    private readonly AppSession _session;
    private readonly INavigationService _nav;
    private readonly ILogger<SettingsViewModel> _logger;

    /// <summary>
    /// The source generator turns each [ObservableProperty] field into a public property with
    /// change notification and a partial On…Changed hook, such as OnKumandaBagliChanged below.
    /// </summary>
    [ObservableProperty] private string _kurumKodu = string.Empty;
    [ObservableProperty] private string _sifre = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string? _selectedPort;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _lastKeyPress = string.Empty;
    [ObservableProperty] private bool _hasLastKeyPress;
    [ObservableProperty] private string _lisansBilgisi = string.Empty;
    [ObservableProperty] private bool _hasLoginError;
    [ObservableProperty] private string _loginError = string.Empty;

    /// <summary>
    /// Picks between two display values by KumandaBagli. Its change notice is raised from
    /// OnKumandaBagliChanged, not by itself.
    /// </summary>
    public string KumandaDurumColor => KumandaBagli ? "#047857" : "#BE123C";
    public string KumandaDurumBg => KumandaBagli ? "#D1FAE5" : "#FFE4E6";

    [ObservableProperty] private bool _kumandaBagli;
    [ObservableProperty] private string _kumandaDurumText = "Alıcı aranıyor...";
    [ObservableProperty] private string _kumandaPortAdi = string.Empty;
    /// <summary>
    /// The collection is always the same instance. PortlariYenile empties and refills it in place,
    /// so bindings keep working.
    /// </summary>
    public ObservableCollection<string> Portlar { get; } = new();
    [ObservableProperty] private bool _cikisOnayVisible;
    [ObservableProperty] private string _cikisUyari = string.Empty;
    [ObservableProperty] private string _updateStatus = string.Empty;
    [ObservableProperty] private bool _isCheckingUpdate;
    [ObservableProperty] private string _currentVersionText = string.Empty;

    public bool IsLogged => _session.IsLogged;
    public bool LisansVar => !string.IsNullOrEmpty(LisansBilgisi);

    /// <summary>
    /// This stays false once the session drop has been reported, even while IsLogged is still true.
    /// </summary>
    public bool OturumAcik =>
        _session.IsLogged &&
        !_session.OturumDusmesiBildirildi;

    /// <summary>
    /// Null name parts are treated as empty by string concatenation, and Trim removes the spare
    /// space. For example, UserName "X" with a null surname gives "X ", which is trimmed to "X".
    /// With no setting at all the result is "".
    /// </summary>
    public string OturumAdSoyad => (_session.CurrentSetting?.UserName + " " + _session.CurrentSetting?.UserSurname).Trim();
    public string OturumOkulAdi => _session.CurrentSetting?.SchoolName ?? string.Empty;
    public string OturumOkulKodu => _session.CurrentSetting?.SchoolCode ?? string.Empty;
    public bool OturumOkulKoduVar => !string.IsNullOrEmpty(OturumOkulKodu);
    public bool CikisUyariVar => !string.IsNullOrEmpty(CikisUyari);

    partial void OnLisansBilgisiChanged(string value) => OnPropertyChanged(nameof(LisansVar));

    partial void OnKumandaBagliChanged(bool value)
    {
        OnPropertyChanged(nameof(KumandaDurumColor));
        OnPropertyChanged(nameof(KumandaDurumBg));
    }

    partial void OnCikisUyariChanged(string value) => OnPropertyChanged(nameof(CikisUyariVar));

    /// <summary>
    /// Raises notices for every session-derived property. It is called after login, after logout
    /// and from LoadPorts.
    /// </summary>
    private void OturumBilgisiniYenile()
    {
        OnPropertyChanged(nameof(IsLogged));
        OnPropertyChanged(nameof(OturumAcik));
        OnPropertyChanged(nameof(OturumAdSoyad));
        OnPropertyChanged(nameof(OturumOkulAdi));
        OnPropertyChanged(nameof(OturumOkulKodu));
        OnPropertyChanged(nameof(OturumOkulKoduVar));
    }

    /// <summary>Test/canlı API ayrımı için aktif adres ve mod (oturum ayarından bağımsız).</summary>
    public string ApiAdresi { get; }
    /// <summary>
    /// Both values are set once in the constructor from the options snapshot and never change
    /// afterwards.
    /// </summary>
    public bool YerelApi { get; }

    public SettingsViewModel(IAuthApi auth, ITokenProvider tokenProvider, IDbContextFactory<ElravikDbContext> factory, KumandaService kumanda, SenkronService senkron, UpdateService update, AppSession session, INavigationService nav, IOptions<AppSettings> settings, ILogger<SettingsViewModel> logger)
    {
        _auth = auth;
        _tokenProvider = tokenProvider;
        _factory = factory;
        _kumanda = kumanda;
        _senkron = senkron;
        _update = update;
        _session = session;
        _nav = nav;
        _logger = logger;
        CurrentVersionText = "Mevcut sürüm: " + UpdateService.GetLocalVersion();

        var aktifAyar = settings.Value;
        ApiAdresi = aktifAyar.AktifApiBaseUrl();
        YerelApi = aktifAyar.UseLocalApi;
    }

    [RelayCommand] private void Veritabani() => _nav.NavigateTo<VeritabaniView>();

    /// <summary>
    /// Entry point for showing the screen. It refreshes the ports, the license text, the session
    /// properties and the receiver state, in that order. The session-drop message is set last, so
    /// it overwrites the port-count message written by PortlariYenile.
    /// </summary>
    public void LoadPorts()
    {
        PortlariYenile();

        // The license text is only set when EndDate has a value, so otherwise the earlier text
        // stays. An end date at or before the current time gets the expired suffix.
        if (_session.CurrentSetting?.EndDate is { } lisansBitis)
            LisansBilgisi = $"Lisans bitişi: {lisansBitis:dd.MM.yyyy}" +
                            (lisansBitis <= DateTime.Now ? " — SÜRESİ DOLDU" : "");

        OturumBilgisiniYenile();

        RefreshKumandaDurum();
        if (_session.OturumDusmesiBildirildi)
            StatusMessage = "Oturumunuz sona erdi. Lütfen tekrar giriş yapın.";
    }

    [RelayCommand]
    private void PortlariYenile()
    {
        // The current selection is kept if it is still listed. Otherwise the port from
        // AliciPortBulucu.Bul() is used, else the first port, else null when no ports exist.
        var keep = SelectedPort;
        Portlar.Clear();
        foreach (var p in AliciPortBulucu.TumPortlar()) Portlar.Add(p);
        SelectedPort = keep != null && Portlar.Contains(keep)
            ? keep
            : (AliciPortBulucu.Bul() ?? Portlar.FirstOrDefault());
        StatusMessage = Portlar.Count == 0 ? "Hiç seri port bulunamadı — alıcıyı USB'ye takın" : $"{Portlar.Count} port bulundu";
    }

    /// <summary>
    /// Each call adds another handler to each event. Calling this twice without DetachKumanda makes
    /// every event run twice.
    /// </summary>
    public void AttachKumanda()
    {
        _kumanda.TusGeldi += OnTus;
        _kumanda.PortError += OnPortError;
        _kumanda.StateChanged += RefreshKumandaDurum;
        // Refreshes right away, so the screen shows the current state before the first
        // StateChanged event arrives.
        RefreshKumandaDurum();
    }

    public void DetachKumanda()
    {
        _kumanda.TusGeldi -= OnTus;
        _kumanda.PortError -= OnPortError;
        _kumanda.StateChanged -= RefreshKumandaDurum;
    }

    private void RefreshKumandaDurum()
    {
        // Setting KumandaBagli also fires the color and background notices through its changed
        // hook.
        KumandaBagli = _kumanda.IsOpen;
        KumandaPortAdi = _kumanda.PortName ?? string.Empty;
        KumandaDurumText = _kumanda.IsOpen
            ? "Alıcı bağlı — " + _kumanda.PortName
            : "Alıcı bağlı değil";
    }

    private void OnTus(KumandaResponseData d)
    {
        // Formats the receiver number, remote number, key and battery level of the latest key
        // press. HasLastKeyPress makes it visible.
        LastKeyPress = $"Alıcı {d.AliciNo} • Kumanda {d.KumandaNo} • Tuş {d.BasilanTus} • Pil %{d.BataryaDurumu}";
        HasLastKeyPress = true;
    }

    private void OnPortError(string msg) => StatusMessage = msg;

    /// <summary>
    /// Writes the message to both the login error and the general status line.
    /// </summary>
    private void SetLoginError(string mesaj)
    {
        LoginError = mesaj;
        HasLoginError = true;
        StatusMessage = mesaj;
    }

    [RelayCommand]
    private async Task Login()
    {
        // Any earlier error is cleared first, so a stale message never stays next to a new
        // attempt.
        HasLoginError = false;
        LoginError = string.Empty;
        // Empty or whitespace-only input stops here, before any request is sent.
        if (string.IsNullOrWhiteSpace(KurumKodu) || string.IsNullOrWhiteSpace(Sifre))
        {
            SetLoginError("Kurum kodu ve şifre gerekli.");
            return;
        }
        // The finally block resets IsBusy on every exit, including the early returns inside try.
        IsBusy = true;
        try
        {
            var resp = await _auth.LoginAsync(KurumKodu, Sifre);
            // A null response, a Success that is not true, or missing ReturnData all fail. The
            // server's message is used when present, otherwise a default.
            if (resp?.Success != true || resp.ReturnData is null)
            {
                SetLoginError(resp?.ErrorMessage ?? "Giriş başarısız.");
                return;
            }
            var data = resp.ReturnData;
            if (string.IsNullOrEmpty(data.Token)) { SetLoginError("Token alınamadı."); return; }

            // Compared with the local clock. An expiry at or before now is rejected before
            // anything is written to the database.
            if (data.TokenExpire <= DateTime.Now)
            {
                _logger.LogWarning(
                    "Sunucu geçersiz tokenExpire döndürdü: {Expire:O}", data.TokenExpire);
                SetLoginError("Sunucu geçersiz bir oturum süresi döndürdü. Yöneticinizle iletişime geçin.");
                return;
            }
            // Settings is kept to a single row. Every existing row is deleted and saved before the
            // new one is added, so there is never more than one Setting after a successful login.
            // Both saves are one transaction: if the second fails, the old row stays.
            await using var ctx = await _factory.CreateDbContextAsync();
            await using var tx = await ctx.Database.BeginTransactionAsync();
            ctx.Settings.RemoveRange(ctx.Settings);
            await ctx.SaveChangesAsync();
            var setting = new Setting
            {
                UserId = data.UserId,
                SchoolId = data.SchoolId,
                SchoolCode = data.SchoolCode,
                SchoolName = data.SchoolName,
                UserName = data.Name,
                UserSurname = data.Surname,
                Token = data.Token,
                TokenExpire = data.TokenExpire,
                EndDate = data.EndDate,
                JoystickSerialNumber = data.JoystickSerialNumber,
                IsSenkron = false,
                CreateDate = DateTime.Now,
                ProgressTime = DateTime.Now
            };
            ctx.Settings.Add(setting);
            await ctx.SaveChangesAsync();
            await tx.CommitAsync();
            // The token provider and session are only updated after the commit. If a save throws,
            // the catch block runs and the session is left as it was.
            _tokenProvider.SetToken(data.Token, data.TokenExpire);
            _session.CurrentSetting = setting;
            _session.TeacherJoystickSerial = data.JoystickSerialNumber;
            _session.OturumDusmesiBildirildi = false;

            // The license is checked only after the session holds the new setting. On expiry the
            // user stays signed in and sees the error, but no sync or navigation happens.
            if (_session.LisansExpired)
            {
                SetLoginError("Lisans süresi dolmuş. Yöneticinizle iletişime geçin.");
                return;
            }

            // The session properties are refreshed before the sync, so the user's details show
            // while it runs.
            OturumBilgisiniYenile();
            StatusMessage = "Giriş başarılı, veriler senkronize ediliyor...";
            // If the pull throws, the catch block shows the error. The session stays signed in and
            // no navigation happens.
            await _senkron.FullPullAsync(data.SchoolId);
            StatusMessage = "Senkron tamam.";
            _nav.NavigateTo<HomeView>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login hatası");
            SetLoginError("Hata: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CikisYap()
    {
        // The old warning is cleared so a stale count is not shown when the count cannot be read.
        CikisUyari = string.Empty;
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync();
            // Counts answers whose IsTransferred is false. If reading fails, only a warning is
            // logged and the confirmation still opens, without the count.
            var bekleyen = await ctx.QuestionAnswers.CountAsync(a => !a.IsTransferred);
            if (bekleyen > 0)
                CikisUyari = $"Sunucuya henüz gönderilmemiş {bekleyen} cevap var. " +
                             "Çıkış yaparsanız bir sonraki girişte gönderilecek.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bekleyen cevap sayısı okunamadı");
        }
        CikisOnayVisible = true;
    }

    [RelayCommand]
    private void CikisOnayHayir() => CikisOnayVisible = false;

    [RelayCommand]
    private void CikisOnayEvet()
    {
        CikisOnayVisible = false;
        var kullanici = OturumAdSoyad;
        // Clears the token and every piece of session state this screen knows about, then resets
        // the form fields.
        _tokenProvider.Clear();
        _session.CurrentSetting = null;
        _session.TeacherJoystickSerial = null;
        _session.SelectedClassroom = null;
        _session.SelectedStudents.Clear();
        _session.ClassroomAssignedBags.Clear();
        _session.YoklamaAlinanSiniflarBuOturum.Clear();
        _session.LastSyncAt = null;
        _session.OturumDusmesiBildirildi = false;
        KurumKodu = string.Empty;
        Sifre = string.Empty;
        LisansBilgisi = string.Empty;
        HasLoginError = false;
        LoginError = string.Empty;
        OturumBilgisiniYenile();
        _logger.LogInformation("Kullanıcı çıkış yaptı: {Kullanici}", kullanici);
        StatusMessage = "Çıkış yapıldı.";
    }

    [RelayCommand]
    private void KumandaBaglan()
    {
        // Baslat gets SelectedPort as it is, which may be null. Its boolean result chooses the
        // status message.
        StatusMessage = _kumanda.Baslat(SelectedPort)
            ? "Port açıldı: " + _kumanda.PortName
            : "Port açılamadı — başka bir uygulama kullanıyor olabilir";
        // Refreshed here as well, in case StateChanged is not subscribed while this command runs.
        RefreshKumandaDurum();
    }

    [RelayCommand]
    private void KumandaKapat()
    {
        // After Durdur, the status asks the user to press the connect button again.
        _kumanda.Durdur();
        StatusMessage = "Port kapatıldı — yeniden bağlanmak için 'Bağlan'a basın.";
        RefreshKumandaDurum();
    }

    [RelayCommand]
    private async Task GuncellemeKontrol()
    {
        // IsCheckingUpdate stays true for the whole check and download, and the finally block
        // clears it.
        IsCheckingUpdate = true;
        UpdateStatus = "Güncelleme kontrol ediliyor...";
        try
        {
            var result = await _update.CheckForUpdateAsync(silent: false);
            // There are three outcomes. An available update is downloaded at once. An error
            // message is shown as an error. Anything else reports the current version as up to
            // date.
            if (result.IsUpdateAvailable)
            {
                UpdateStatus = $"Yeni sürüm: {result.RemoteVersion} (mevcut: {result.LocalVersion}) — İndiriliyor...";
                var ok = await _update.DownloadUpdateAsync(result);
                if (ok)
                {
                    UpdateStatus = "İndirildi! Uygulama yeniden başlatılınca güncellenecek.";
                    _logger.LogInformation("Güncelleme indirildi: {Version}", result.RemoteVersion);
                }
                else
                {
                    UpdateStatus = "İndirme başarısız.";
                }
            }
            else if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                UpdateStatus = "Hata: " + result.ErrorMessage;
            }
            else
            {
                UpdateStatus = "Güncel sürüm kullanılıyor (" + result.LocalVersion + ")";
            }
        }
        catch (Exception ex)
        {
            UpdateStatus = "Kontrol hatası: " + ex.Message;
            _logger.LogWarning(ex, "Manuel güncelleme kontrol hatası");
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }

    [RelayCommand]
    private void AnaSayfa()
    {
        // Does nothing while no session is open.
        if (_session.IsLogged)
            _nav.NavigateTo<HomeView>();
    }
}
