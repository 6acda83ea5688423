/*
 * Backs a database browser view. Loading lists the tables of the file at DbPaths' path. Selecting
 * a table fills in a default query and loads that table's columns and rows. A command runs the
 * edited query text. Every operation goes through GuvenliAsync, and each query runs on the thread
 * pool via Task.Run before its result is assigned to the bound collections and properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Elravik.App.Services;
using Elravik.Data;

namespace Elravik.App.ViewModels;

public partial class VeritabaniViewModel : ViewModelBase
{
    private readonly INavigationService _nav;
    private readonly ILogger<VeritabaniViewModel> _logger;
    private readonly string _dbYolu = DbPaths.GetDatabasePath();

    public string DbYolu => _dbYolu;
    public ObservableCollection<TabloBilgisi> Tablolar { get; } = new();
    public ObservableCollection<TabloKolonu> Kolonlar { get; } = new();

    [ObservableProperty] private TabloBilgisi? _seciliTablo;
    [ObservableProperty] private string _sorguMetni = string.Empty;
    [ObservableProperty] private string _durum = string.Empty;
    [ObservableProperty] private bool _hataVar;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private SorguSonucu? _sonuc;

    public VeritabaniViewModel(INavigationService nav, ILogger<VeritabaniViewModel> logger)
    {
        _nav = nav;
        _logger = logger;
    }

    public async Task LoadAsync()
    {
        // The table objects are replaced on reload, so the selection is restored by name
        // afterwards; it becomes null if no table of that name remains.
        var onceki = SeciliTablo?.Ad;
        await GuvenliAsync(async () =>
        {
            var liste = await Task.Run(() => SaltOkunurSorgu.TablolariGetirAsync(_dbYolu));
            Tablolar.Clear();
            foreach (var t in liste) Tablolar.Add(t);
            Durum = $"{liste.Count} tablo";
        });
        SeciliTablo = Tablolar.FirstOrDefault(t => t.Ad == onceki);
    }

    partial void OnSeciliTabloChanged(TabloBilgisi? value)
    {
        if (value is null) return;
        // Doubling embedded quotes escapes the name as an identifier, e.g. a"b becomes "a""b".
        SorguMetni = $"SELECT * FROM \"{value.Ad.Replace("\"", "\"\"")}\" LIMIT 100";
        // Not awaited; exceptions from the load are caught and reported inside GuvenliAsync.
        _ = TabloyuGosterAsync(value.Ad);
    }

    private Task TabloyuGosterAsync(string tablo) =>
        GuvenliAsync(async () =>
        {
            var kolonlar = await Task.Run(() => SaltOkunurSorgu.KolonlariGetirAsync(_dbYolu, tablo));
            var veri = await Task.Run(() => SaltOkunurSorgu.TabloVerisiAsync(_dbYolu, tablo));
            // Another table was chosen while this one loaded: its own load shows it.
            if (SeciliTablo?.Ad != tablo) return;
            Kolonlar.Clear();
            foreach (var c in kolonlar) Kolonlar.Add(c);
            Sonuc = veri;
            Durum = SonucOzeti(tablo, veri);
        });

    [RelayCommand]
    private Task Calistir() => GuvenliAsync(async () =>
    {
        // Reading the text here, before Task.Run, fixes the query that runs even if the user keeps
        // editing.
        var sql = SorguMetni;
        var r = await Task.Run(() => SaltOkunurSorgu.CalistirAsync(_dbYolu, sql));
        Sonuc = r;
        Durum = SonucOzeti("Sorgu", r);
    });

    [RelayCommand]
    private Task Yenile() => LoadAsync();

    [RelayCommand]
    private void Geri() => _nav.GoBack();

    /// <summary>
    /// For an untruncated result with 3 rows and 2 columns this gives "Sorgu: 3 satır, 2 kolon".
    /// </summary>
    private static string SonucOzeti(string baslik, SorguSonucu s)
        => s.Kirpildi
            ? $"{baslik}: ilk {s.Satirlar.Count} satır gösteriliyor (sınır 1000)"
            : $"{baslik}: {s.Satirlar.Count} satır, {s.Kolonlar.Count} kolon";

    /// <summary>
    /// IsLoading and HataVar are shared by all operations, so overlapping calls each set and clear
    /// them. Any exception is logged as a warning and its message becomes the status text.
    /// </summary>
    private async Task GuvenliAsync(Func<Task> islem)
    {
        IsLoading = true;
        HataVar = false;
        try
        {
            await islem();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Veritabanı görüntüleme hatası");
            HataVar = true;
            Durum = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
