/*
 * Lists classrooms from the local database, and selecting one reloads its student cards and then
 * fetches their photos in the background. Remote presses reach OnKumandaTusGeldi. In attendance
 * mode a press marks the card holding that serial as present. In assign mode KumandaAtaAsync looks
 * up current owners on the server and may ask for confirmation through OnayIste and ConfirmAsync.
 * AtamayiYapAsync then updates the server, the local database and the cards in that order. Every
 * card change is followed by SiraGuncelle and Recount. CompleteAsync stores the present students
 * in AppSession and navigates according to PostYoklamaFlow.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.Views;
using Elravik.Data.Context;
using Elravik.Shared.Dtos;

namespace Elravik.App.ViewModels;

/// <summary>
/// Sınıf seçimi iki akışa hizmet eder: test öncesi "Yoklama Al" (AppSession.PostYoklamaFlow) ve
/// Home'daki "Kumanda Dağıt" ile açılan "Kumanda Ata" (AppSession.IsKumandaAtamaModu).
/// </summary>
public partial class SelectClassroomViewModel : ViewModelBase
{
    /// <summary>
    /// Toast background colours passed to ShowToast for success, error and information.
    /// </summary>
    private const string BasariRengi = "#059669";
    private const string HataRengi = "#E11D48";
    private const string BilgiRengi = "#4F46E5";

    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly AppSession _session;
    private readonly INavigationService _nav;
    private readonly ISchoolApi _api;
    private readonly MediaCacheService _media;
    private readonly ILogger<SelectClassroomViewModel> _logger;

    /// <summary>Onay penceresinde "onayla" denince çalışacak iş.</summary>
    private Func<Task>? _onayEylemi;
    /// <summary>Bir atama sunucuya giderken gelen basışlar ikinci bir atama başlatmasın.</summary>
    private bool _ataniyor;
    /// <summary>
    /// Incremented for each toast so that only the most recent toast's timer hides it.
    /// </summary>
    private int _toastSirasi;
    /// <summary>
    /// The latest LoadStudentsAsync task, replaced on every classroom change; LoadClassroomsAsync
    /// awaits it so callers see cards already filled.
    /// </summary>
    private Task _ogrenciYukleme = Task.CompletedTask;

    public ObservableCollection<ClassroomItem> Classrooms { get; } = new();
    public ObservableCollection<StudentCard> StudentCards { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPairingMode), nameof(LastRemoteHint))]
    private bool _isAssignMode;

    /// <summary>Kartların kumanda alt bilgisi ve "kaldır" düğmesi atama modunda görünür.</summary>
    public bool IsPairingMode => IsAssignMode;

    [ObservableProperty] private ClassroomItem? _selectedClassroom;
    [ObservableProperty] private bool _showNoClassrooms;
    [ObservableProperty] private bool _showNoStudents;

    [ObservableProperty] private int _presentCount;
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAbsent))] private int _absentCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNoRemote))] private int _noRemoteCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _assignedCount;
    [ObservableProperty] private int _unassignedCount;
    public bool HasAbsent => AbsentCount > 0;
    public bool HasNoRemote => NoRemoteCount > 0;

    [ObservableProperty] private int _lastRemoteNumber;
    [ObservableProperty] private string _lastBagNumber = string.Empty;
    [ObservableProperty] private int _lastReceiverId;
    [ObservableProperty] private string _lastKey = string.Empty;
    [ObservableProperty] private int _lastBattery;
    [ObservableProperty] private bool _hasLastRemote;
    [ObservableProperty] private string _lastRemoteStatus = string.Empty;

    public string LastRemoteHint => IsAssignMode
        ? "Öğrenci seçin (seçilmezse sıradaki alır) ve kumandanın bir tuşuna basın"
        : "Öğrenciler kumandalarının bir tuşuna bastıkça burada görünür";

    [ObservableProperty] private bool _showExistingAttendanceDialog;
    [ObservableProperty] private string _existingAttendanceMessage = string.Empty;

    [ObservableProperty] private bool _showConfirmDialog;
    [ObservableProperty] private string _confirmMessage = string.Empty;
    [ObservableProperty] private string _confirmButtonText = "Onayla";

    [ObservableProperty] private bool _isToastVisible;
    [ObservableProperty] private string _toastMessage = string.Empty;
    [ObservableProperty] private string _toastBackground = BasariRengi;

    public SelectClassroomViewModel(IDbContextFactory<ElravikDbContext> factory, AppSession session, INavigationService nav,
        ISchoolApi api, MediaCacheService media, ILogger<SelectClassroomViewModel> logger)
    {
        _factory = factory;
        _session = session;
        _nav = nav;
        _api = api;
        _media = media;
        _logger = logger;
    }

    /// <summary>
    /// Falls back to 0 when the session has no settings.
    /// </summary>
    private int SchoolId => _session.CurrentSetting?.SchoolId ?? 0;

    /// <summary>
    /// Sınıflar senkronla gelen yerel veritabanından okunur. Bu oturumda seçilmiş sınıf yeniden
    /// seçilir ve öğrencileri yüklenene kadar beklenir.
    /// </summary>
    public async Task LoadClassroomsAsync()
    {
        // The mode is read from the session on every load, so it follows the flow that opened the
        // screen.
        IsAssignMode = _session.IsKumandaAtamaModu;
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync();
            var siniflar = await ctx.Classrooms.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
            // Student counts per classroom come from one grouped query; a classroom with no
            // students gets 0 from GetValueOrDefault.
            var sayilar = await ctx.Students.GroupBy(s => s.ClassroomId)
                .Select(g => new { g.Key, Sayi = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Sayi);
            // Cleared only after both queries succeed, so a read failure keeps the previous list.
            Classrooms.Clear();
            foreach (var c in siniflar)
                Classrooms.Add(new ClassroomItem { Id = c.Id, Name = c.Name ?? string.Empty, StudentCount = sayilar.GetValueOrDefault(c.Id) });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sınıflar okunamadı");
            ShowToast("Sınıflar okunamadı: " + ex.Message, HataRengi);
        }
        ShowNoClassrooms = Classrooms.Count == 0;
        // Reselects the session's classroom by id; if it is missing, the selection becomes null
        // and no cards load.
        SelectedClassroom = Classrooms.FirstOrDefault(c => c.Id == _session.SelectedClassroom?.Id);
        await _ogrenciYukleme;
    }

    /// <summary>
    /// Each selection starts a new load; an earlier load still finishes but discards its result
    /// through the selection check after its query.
    /// </summary>
    partial void OnSelectedClassroomChanged(ClassroomItem? value) => _ogrenciYukleme = LoadStudentsAsync(value);

    private async Task LoadStudentsAsync(ClassroomItem? sinif)
    {
        // Cleared before the query so the previous classroom's cards never show beside the new
        // one.
        StudentCards.Clear();
        ShowExistingAttendanceDialog = false;
        ShowNoStudents = false;
        Recount();
        if (sinif is null) return;

        List<Elravik.Data.Entities.Student> ogrenciler;
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync();
            ogrenciler = await ctx.Students.AsNoTracking()
                .Where(s => s.ClassroomId == sinif.Id)
                .OrderBy(s => s.NameSurname)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Öğrenciler okunamadı (sınıf {Id})", sinif.Id);
            ShowToast("Öğrenciler okunamadı: " + ex.Message, HataRengi);
            ogrenciler = new();
        }
        // Okuma sürerken başka sınıf seçildiyse bu sonuç atılır.
        if (SelectedClassroom != sinif) return;

        // A student is absent only if AbsentDate falls on today; older dates are ignored, and this
        // matches the date the absence toggle writes.
        var bugun = DateTime.Today;
        foreach (var s in ogrenciler)
        {
            // Each card receives OnAbsentToggleRequested, so the absence toggle's database write
            // and recount happen in this view model.
            StudentCards.Add(new StudentCard
            {
                StudentId = s.Id,
                NameSurname = s.NameSurname ?? string.Empty,
                ImageUrl = s.ImageUrl,
                SoundUrl = s.SoundUrl,
                IsYoklamaModu = !IsAssignMode,
                CurrentJoystickSerial = s.JoystickSerialNumber,
                IsAbsent = s.AbsentDate?.Date == bugun,
                AbsentToggleRequested = OnAbsentToggleRequested
            });
        }
        ShowNoStudents = StudentCards.Count == 0;
        SiraGuncelle();
        Recount();

        // The already-taken prompt appears only in attendance mode and only for classrooms
        // finished by TamamlaAsync in this session.
        if (!IsAssignMode && _session.YoklamaAlinanSiniflarBuOturum.Contains(sinif.Id))
        {
            ExistingAttendanceMessage = $"{sinif.Name} sınıfının yoklaması bu oturumda alındı. Yoklamayı yeniden almak mı, kayıtlı yoklamayla devam etmek mi istersiniz?";
            ShowExistingAttendanceDialog = true;
        }
        // Not awaited, and it runs over a copied list, so clearing StudentCards during a reload
        // does not disturb it; each failed photo is logged and skipped.
        _ = FotograflariYukleAsync(StudentCards.ToList());
    }

    private async Task FotograflariYukleAsync(List<StudentCard> kartlar)
    {
        foreach (var kart in kartlar.Where(k => !string.IsNullOrEmpty(k.ImageUrl)))
        {
            try
            {
                var yol = await _media.GetLocalPathAsync(kart.ImageUrl);
                if (yol is not null) kart.AvatarImage = new Bitmap(yol);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Öğrenci fotoğrafı açılamadı: {Url}", kart.ImageUrl);
            }
        }
    }

    /// <summary>
    /// KumandaService.TusGeldi'ye view tarafından bağlanır. Alt bilgi her basışta güncellenir;
    /// yoklamada basan öğrenci "burada" olur, atamada kumanda seçili ya da sıradaki öğrenciye gider.
    /// </summary>
    public void OnKumandaTusGeldi(KumandaResponseData d)
    {
        // Re-posts itself to the UI thread because every property touched below is bound to the
        // view.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnKumandaTusGeldi(d));
            return;
        }

        LastRemoteNumber = d.KumandaNo;
        LastReceiverId = d.AliciNo;
        // Çanta, alıcısıyla birlikte dağıtılan kumanda setidir; alıcı numarasıyla tanınır.
        LastBagNumber = d.AliciNo.ToString();
        LastKey = d.BasilanTus;
        LastBattery = d.BataryaDurumu;
        HasLastRemote = true;

        // The teacher's serial is compared exactly, without trimming or case folding, and its
        // presses never mark attendance or trigger an assignment.
        if (!string.IsNullOrEmpty(_session.TeacherJoystickSerial) && d.SeriNo == _session.TeacherJoystickSerial)
        {
            LastRemoteStatus = "Öğretmen kumandası";
            return;
        }

        // The battery level is refreshed on the matching card in both modes before the
        // mode-specific handling.
        var kart = StudentCards.FirstOrDefault(c => c.CurrentJoystickSerial == d.SeriNo);
        if (kart is not null) kart.BatteryPercent = d.BataryaDurumu;

        if (IsAssignMode)
        {
            // Not awaited; KumandaAtaAsync reports its outcome through LastRemoteStatus and
            // toasts.
            _ = KumandaAtaAsync(d);
            return;
        }

        if (kart is null)
            LastRemoteStatus = SelectedClassroom is null ? "Önce sınıf seçin" : $"{d.SeriNo} bu sınıfta kimseye atanmamış";
        else if (kart.IsAbsent)
            LastRemoteStatus = $"{kart.NameSurname} gelmedi olarak işaretli";
        else
        {
            // Presence is only ever set to true here, and Reset or RetakeAttendance clear it.
            kart.IsHere = true;
            LastRemoteStatus = $"✓ {kart.NameSurname} burada";
            Recount();
        }
    }

    private async Task KumandaAtaAsync(KumandaResponseData d)
    {
        // An assignment in progress, or a confirmation still open, rejects the press so one serial
        // cannot start two assignments.
        if (_ataniyor || ShowConfirmDialog)
        {
            LastRemoteStatus = "Önceki atama bitmeden yeni kumanda alınmaz";
            return;
        }
        // An explicitly selected card wins; otherwise the card SiraGuncelle marked as next
        // receives the remote.
        var hedef = StudentCards.FirstOrDefault(c => c.IsSelected) ?? StudentCards.FirstOrDefault(c => c.IsNextInQueue);
        if (hedef is null)
        {
            LastRemoteStatus = SelectedClassroom is null ? "Önce sınıf seçin" : "Kumanda bekleyen öğrenci yok";
            return;
        }
        if (hedef.CurrentJoystickSerial == d.SeriNo)
        {
            LastRemoteStatus = $"{d.SeriNo} zaten {hedef.NameSurname} öğrencisinde";
            return;
        }

        // Set before the server query so presses arriving during the await are rejected.
        _ataniyor = true;
        try
        {
            // The target itself is excluded, so only other students count as current holders.
            var sahipler = (await _api.FindJoystickOwnersAsync(SchoolId, d.SeriNo))
                .Where(o => o.StudentId != hedef.StudentId).ToList();
            if (sahipler.Count > 0)
            {
                var kimde = string.Join(", ", sahipler.Select(o => $"{o.NameSurname} ({o.ClassroomName})"));
                // The work is deferred to ConfirmAsync. After this return the finally clears
                // _ataniyor, but the open dialog keeps further presses out until it is confirmed
                // or cancelled.
                OnayIste($"{d.SeriNo} numaralı kumanda şu an {kimde} öğrencisinde. Kumanda {hedef.NameSurname} öğrencisine verilsin mi?",
                    "Kumandayı Ver", () => AtamayiYapAsync(hedef, d, sahipler));
                LastRemoteStatus = "Onay bekleniyor";
                return;
            }
            await AtamayiYapAsync(hedef, d, sahipler);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kumanda sahipleri sorgulanamadı: {Seri}", d.SeriNo);
            LastRemoteStatus = "Atama yapılamadı";
            ShowToast("Kumanda atanamadı: " + ex.Message, HataRengi);
        }
        finally
        {
            _ataniyor = false;
        }
    }

    /// <summary>
    /// Eski sahiplerden kumanda önce sunucuda alınır, sonra hedefe atanır; yerelde seri bugünün
    /// tarihiyle yazılır (gün sonu temizliği başka günün atamasını düşürür).
    /// </summary>
    private async Task AtamayiYapAsync(StudentCard hedef, KumandaResponseData d, List<JoystickOwner> eskiSahipler)
    {
        var seri = d.SeriNo;
        // Set again because, when called from ConfirmAsync, the finally in KumandaAtaAsync has
        // already cleared it.
        _ataniyor = true;
        try
        {
            // Yalnız sunucuda hâlâ bu seriyi tutan eski sahiplerden alınır.
            await _api.UnassignJoysticksAsync(SchoolId, eskiSahipler.ToDictionary(o => o.StudentId, _ => seri));
            // A failure result is turned into an exception so the catch below reports it the same
            // way as a thrown one.
            var sonuc = await _api.AssignJoystickAsync(hedef.StudentId, seri);
            if (!sonuc.Success) throw new InvalidOperationException(sonuc.ErrorMessage ?? "Sunucu atamayı kabul etmedi");

            var simdi = DateTime.Now;
            // Locally the serial is first removed from every other student, in any classroom, then
            // written to the target with the current time.
            await using (var ctx = await _factory.CreateDbContextAsync())
            {
                await ctx.Students.Where(s => s.JoystickSerialNumber == seri && s.Id != hedef.StudentId)
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.JoystickSerialNumber, (string?)null).SetProperty(s => s.JoystickAssignedDate, (DateTime?)null));
                await ctx.Students.Where(s => s.Id == hedef.StudentId)
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.JoystickSerialNumber, seri).SetProperty(s => s.JoystickAssignedDate, simdi));
            }

            // Cards in this classroom that held the serial lose it and their battery reading,
            // matching the database change above.
            foreach (var c in StudentCards.Where(c => c != hedef && c.CurrentJoystickSerial == seri))
            {
                c.CurrentJoystickSerial = null;
                c.BatteryPercent = null;
            }
            hedef.CurrentJoystickSerial = seri;
            hedef.BatteryPercent = d.BataryaDurumu;
            // Selection is cleared so the next press goes to the queue head unless another student
            // is picked.
            hedef.IsSelected = false;
            SiraGuncelle();
            Recount();
            LastRemoteStatus = $"✓ {seri} → {hedef.NameSurname}";
            ShowToast($"{seri} numaralı kumanda {hedef.NameSurname} öğrencisine atandı", BasariRengi);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kumanda atanamadı: {Seri} → öğrenci {Id}", seri, hedef.StudentId);
            LastRemoteStatus = "Atama yapılamadı";
            ShowToast("Kumanda atanamadı: " + ex.Message, HataRengi);
        }
        finally
        {
            _ataniyor = false;
        }
    }

    /// <summary>Atama modunda sonraki kumandayı alacak öğrenciyi seçer ya da seçimi kaldırır.</summary>
    [RelayCommand]
    private void SelectStudent(StudentCard? kart)
    {
        if (kart is null || !IsAssignMode) return;
        // Clicking the selected card deselects it; clicking another moves the selection, since all
        // cards are cleared first.
        var secilsin = !kart.IsSelected;
        foreach (var c in StudentCards) c.IsSelected = false;
        kart.IsSelected = secilsin;
        LastRemoteStatus = secilsin ? $"{kart.NameSurname} için kumandanın bir tuşuna basın" : string.Empty;
    }

    [RelayCommand]
    private async Task RemoveRemoteAsync(StudentCard? kart)
    {
        if (kart is null || string.IsNullOrEmpty(kart.CurrentJoystickSerial)) return;
        try
        {
            // The server is updated first; the local database and the card change only after it
            // reports success.
            var sonuc = await _api.UnassignJoystickAsync(SchoolId, kart.StudentId);
            if (!sonuc.Success) throw new InvalidOperationException(sonuc.ErrorMessage ?? "Sunucu kaldırmayı kabul etmedi");
            await using (var ctx = await _factory.CreateDbContextAsync())
            {
                await ctx.Students.Where(s => s.Id == kart.StudentId)
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.JoystickSerialNumber, (string?)null).SetProperty(s => s.JoystickAssignedDate, (DateTime?)null));
            }
            // Captured before clearing so the toast can name the removed serial.
            var seri = kart.CurrentJoystickSerial;
            kart.CurrentJoystickSerial = null;
            kart.BatteryPercent = null;
            SiraGuncelle();
            Recount();
            ShowToast($"{seri} numaralı kumanda {kart.NameSurname} öğrencisinden alındı", BilgiRengi);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kumanda kaldırılamadı: öğrenci {Id}", kart.StudentId);
            ShowToast("Kumanda kaldırılamadı: " + ex.Message, HataRengi);
        }
    }

    /// <summary>"Gelmedi" işareti bugünün tarihiyle yerelde tutulur; gün sonu temizliği kaldırır.</summary>
    private async void OnAbsentToggleRequested(StudentCard kart)
    {
        // The database is written first, and the card changes only if the write succeeds; the
        // method is async void, so all failures are handled inside it.
        var gelmedi = !kart.IsAbsent;
        try
        {
            DateTime? tarih = gelmedi ? DateTime.Today : null;
            await using (var ctx = await _factory.CreateDbContextAsync())
            {
                await ctx.Students.Where(s => s.Id == kart.StudentId)
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.AbsentDate, tarih));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gelmedi işareti yazılamadı: öğrenci {Id}", kart.StudentId);
            ShowToast("Gelmedi işareti kaydedilemedi: " + ex.Message, HataRengi);
            return;
        }
        kart.IsAbsent = gelmedi;
        if (gelmedi)
        {
            // Marking a student absent also drops their presence and selection, so an absent
            // student is never counted present or handed a remote.
            kart.IsHere = false;
            kart.IsSelected = false;
        }
        SiraGuncelle();
        Recount();
    }

    [RelayCommand]
    private void Reset()
    {
        // Only presence is cleared; absence marks and remote assignments stay.
        foreach (var c in StudentCards) c.IsHere = false;
        Recount();
        LastRemoteStatus = "Yoklama sıfırlandı";
    }

    [RelayCommand]
    private void Cancel() => _nav.GoBack();

    /// <summary>Atama modunu yalnız bu ekran kapatır; bir sonraki test akışı yeniden yoklamadır.</summary>
    [RelayCommand]
    private void Back()
    {
        // Captured before the session flag is cleared; assign mode returns home, attendance mode
        // returns to the previous screen.
        var atamaModu = IsAssignMode;
        _session.IsKumandaAtamaModu = false;
        if (atamaModu) _nav.NavigateTo<HomeView>();
        else _nav.GoBack();
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        if (SelectedClassroom is null)
        {
            ShowToast("Önce sınıf seçin", HataRengi);
            return;
        }
        // With students still pending, TamamlaAsync runs only after the teacher confirms.
        if (PendingCount > 0)
        {
            OnayIste($"{PendingCount} öğrenci henüz kumandasına basmadı. Bu öğrenciler olmadan devam edilsin mi?", "Devam Et", TamamlaAsync);
            return;
        }
        await TamamlaAsync();
    }

    private async Task TamamlaAsync()
    {
        var sinif = SelectedClassroom;
        if (sinif is null) return;
        // Only students marked present and not absent go into the test.
        var mevcut = StudentCards.Where(c => c.IsHere && !c.IsAbsent).Select(c => c.StudentId).ToList();
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync();
            // The classroom and students are re-read from the database, so the session holds
            // entities rather than cards; a deleted classroom becomes null.
            _session.SelectedClassroom = await ctx.Classrooms.AsNoTracking().FirstOrDefaultAsync(c => c.Id == sinif.Id);
            _session.SelectedStudents = await ctx.Students.AsNoTracking()
                .Where(s => mevcut.Contains(s.Id))
                .OrderBy(s => s.NameSurname)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yoklama kaydedilemedi (sınıf {Id})", sinif.Id);
            ShowToast("Yoklama kaydedilemedi: " + ex.Message, HataRengi);
            return;
        }
        // Recorded only after the session update succeeds; the next time this classroom opens in
        // attendance mode, the already-taken prompt appears.
        _session.YoklamaAlinanSiniflarBuOturum.Add(sinif.Id);
        _logger.LogInformation("Yoklama tamamlandı: {Sinif}, {Mevcut}/{Toplam} öğrenci", sinif.Name, mevcut.Count, TotalCount);

        if (_session.PostYoklamaFlow == PostYoklamaFlow.StartTest) _nav.NavigateTo<QuestionAnswerView>();
        else _nav.NavigateTo<HomeView>();
    }

    [RelayCommand]
    private void RetakeAttendance()
    {
        ShowExistingAttendanceDialog = false;
        Reset();
    }

    /// <summary>
    /// Kayıtlı yoklama: sınıf oturumda son seçilen sınıfsa onun mevcut öğrencileri, değilse
    /// bugün "gelmedi" işaretli olmayan öğrenciler.
    /// </summary>
    [RelayCommand]
    private void ContinueAttendance()
    {
        ShowExistingAttendanceDialog = false;
        // If the session's last classroom is this one, its saved students are restored; otherwise
        // kayitli is null and the ?? true marks every non-absent student present.
        var kayitli = _session.SelectedClassroom?.Id == SelectedClassroom?.Id
            ? _session.SelectedStudents.Select(s => s.Id).ToHashSet()
            : null;
        foreach (var c in StudentCards)
            c.IsHere = !c.IsAbsent && (kayitli?.Contains(c.StudentId) ?? true);
        Recount();
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // The action is taken and cleared before it runs, so a second confirm click cannot run it
        // again.
        var eylem = _onayEylemi;
        _onayEylemi = null;
        ShowConfirmDialog = false;
        if (eylem is not null) await eylem();
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        _onayEylemi = null;
        ShowConfirmDialog = false;
        LastRemoteStatus = "Vazgeçildi";
    }

    private void OnayIste(string mesaj, string butonYazisi, Func<Task> eylem)
    {
        ConfirmMessage = mesaj;
        ConfirmButtonText = butonYazisi;
        _onayEylemi = eylem;
        ShowConfirmDialog = true;
    }

    /// <summary>Atama modunda kumandası olmayan ve gelmedi işaretli olmayan ilk öğrenci sıradadır.</summary>
    private void SiraGuncelle()
    {
        // Only assign mode has a queue. For cards [A with a remote, B absent, C without a remote],
        // C is next.
        var siradaki = IsAssignMode ? StudentCards.FirstOrDefault(c => !c.HasJoystick && !c.IsAbsent) : null;
        foreach (var c in StudentCards) c.IsNextInQueue = c == siradaki;
    }

    private void Recount()
    {
        // Present, pending and absent together always add up to TotalCount.
        PresentCount = StudentCards.Count(c => c.IsHere && !c.IsAbsent);
        PendingCount = StudentCards.Count(c => !c.IsHere && !c.IsAbsent);
        AbsentCount = StudentCards.Count(c => c.IsAbsent);
        NoRemoteCount = StudentCards.Count(c => c.KumandaEksik);
        TotalCount = StudentCards.Count;
        AssignedCount = StudentCards.Count(c => c.HasJoystick && !c.IsAbsent);
        UnassignedCount = StudentCards.Count(c => !c.HasJoystick && !c.IsAbsent);
    }

    private async void ShowToast(string mesaj, string renk)
    {
        // Two toasts within 3 seconds: the first one's delay ends with sira 1 while the counter is
        // 2, so the second toast stays visible.
        var sira = ++_toastSirasi;
        ToastMessage = mesaj;
        ToastBackground = renk;
        IsToastVisible = true;
        await Task.Delay(3000);
        if (sira == _toastSirasi) IsToastVisible = false;
    }
}
