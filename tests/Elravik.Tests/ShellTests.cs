using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elravik.App;
using Elravik.App.Configuration;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.Tests;

[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public class ShellKoleksiyonu;

/// <summary>
/// Start-up, the damaged-database recovery and the local database viewer, run through the
/// program's own App host (TestUygulamasi) and its one database file; so this class runs alone.
/// </summary>
[Collection(nameof(ShellTests))]
public class ShellTests
{
    private static readonly string DbYolu = DbPaths.GetDatabasePath();
    private static INavigationService Nav => Elravik.App.App.GetService<INavigationService>();

    /// <summary>Starts from no database (or a damaged one) and no pending update left by other tests.</summary>
    private static void VeritabaniniSil(byte[]? bozukIcerik = null)
    {
        Elravik.App.App.GetService<UpdateService>().CleanupPendingUpdate();
        SqliteConnection.ClearAllPools();
        foreach (var ek in new[] { "", "-wal", "-shm", "-journal" })
            File.Delete(DbYolu + ek);
        foreach (var eski in Directory.GetFiles(Path.GetDirectoryName(DbYolu)!, "elravik.db*.bozuk-*"))
            File.Delete(eski);
        if (bozukIcerik is not null) File.WriteAllBytes(DbYolu, bozukIcerik);
    }

    private static async Task BekleAsync(Func<bool> kosul, int saniye = 20)
    {
        var son = DateTime.UtcNow.AddSeconds(saniye);
        while (!kosul())
        {
            Assert.True(DateTime.UtcNow < son, "Süre doldu");
            await Task.Delay(20);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>A window that shows whatever the navigation shows, as MainWindow does.</summary>
    private static Window Pencere()
    {
        var w = new Window { Width = 1366, Height = 768 };
        Nav.Navigated += v => w.Content = v;
        w.Show();
        return w;
    }

    private static Button Dugme(Control kok, string metin)
    {
        kok.UpdateLayout();
        return kok.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content as string == metin || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == metin));
    }

    private static void Tikla(Window w, Control c)
    {
        c.BringIntoView();
        w.UpdateLayout();
        Assert.True(c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }

    private static async Task<ElravikDbContext> BaglamAsync()
        => await Elravik.App.App.GetService<IDbContextFactory<ElravikDbContext>>().CreateDbContextAsync();

    [AvaloniaFact]
    public async Task Acilis_VeritabaniniKurar_SonrakiAcilisGuncelBulurGunuTemizler_OturumYoksaAyarlar()
    {
        VeritabaniniSil();
        File.Delete(Path.Combine(TestUygulamasi.Masaustu, "elravik.desktop"));
        var pencere = Elravik.App.App.GetService<MainWindow>();
        var icerik = pencere.FindControl<ContentControl>("RootContent")!;
        pencere.Show();

        await BekleAsync(() => icerik.Content is SettingsView);
        Assert.True(File.Exists(DbYolu));
        Assert.Contains("Exec=", File.ReadAllText(Path.Combine(TestUygulamasi.Masaustu, "elravik.desktop")));

        // Yesterday's remote assignment and absent mark; the next start's splash drops them.
        await using (var ctx = await BaglamAsync())
        {
            Assert.Equal(DatabaseInitResult.UpToDate, (await DatabaseInitializer.InitializeAsync(ctx)).Result);
            ctx.Students.Add(new Student { Id = 5, ClassroomId = 1, SchoolId = 1, NameSurname = "Dün",
                JoystickSerialNumber = "EV1", JoystickAssignedDate = DateTime.Today.AddDays(-1), AbsentDate = DateTime.Today.AddDays(-1) });
            await ctx.SaveChangesAsync();
        }
        Nav.NavigateTo<InitView>();
        await BekleAsync(() => icerik.Content is SettingsView);
        await using (var ctx = await BaglamAsync())
        {
            var ogrenci = await ctx.Students.SingleAsync();
            Assert.Null(ogrenci.JoystickSerialNumber);
            Assert.Null(ogrenci.AbsentDate);
        }
        pencere.Close();
    }

    [AvaloniaFact]
    public void IkinciKopya_MesajYazipCikar()
    {
        var kilitYolu = Path.Combine(DbPaths.GetAppDataDirectory(), "elravik.lock");
        using var ilkKopya = new FileStream(kilitYolu, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var main = typeof(Elravik.App.App).Assembly.GetType("Elravik.App.Program")!.GetMethod("Main", BindingFlags.Public | BindingFlags.Static)!;
        var eski = Console.Error;
        var yazilan = new StringWriter();
        Console.SetError(yazilan);
        try { main.Invoke(null, [Array.Empty<string>()]); }
        finally { Console.SetError(eski); }
        Assert.Contains("ElraVik zaten çalışıyor", yazilan.ToString());
    }

    [AvaloniaFact]
    public async Task BozukVeritabani_Yenile_DosyalariKenaraAlirYeniVeritabaniylaAcar()
    {
        var cop = new byte[8192];
        Random.Shared.NextBytes(cop);
        VeritabaniniSil(cop);
        var w = Pencere();
        Nav.NavigateTo<InitView>();
        var vm = (InitViewModel)((InitView)w.Content!).DataContext!;
        await BekleAsync(() => vm.HasError);
        Assert.Contains("not a database", vm.StatusText);

        Tikla(w, Dugme((InitView)w.Content!, "Veritabanını yenile"));
        await BekleAsync(() => w.Content is SettingsView);
        var kenar = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DbYolu)!, "elravik.db.bozuk-*"));
        Assert.Equal(cop, File.ReadAllBytes(kenar));
        await using var ctx = await BaglamAsync();
        Assert.Equal(DatabaseInitResult.UpToDate, (await DatabaseInitializer.InitializeAsync(ctx)).Result);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BozukVeritabani_YenidenDene_TekrarDener()
    {
        VeritabaniniSil("bozuk"u8.ToArray().Concat(new byte[4096]).ToArray());
        var w = Pencere();
        Nav.NavigateTo<InitView>();
        var view = (InitView)w.Content!;
        var vm = (InitViewModel)view.DataContext!;
        await BekleAsync(() => vm.HasError);

        vm.StatusText = "";
        Tikla(w, Dugme(view, "Yeniden dene"));
        await BekleAsync(() => vm.HasError && vm.StatusText.Length > 0);
        Assert.Contains("not a database", vm.StatusText);

        // Once the file is fixed (here: gone), the same button gets past the error.
        VeritabaniniSil();
        Tikla(w, Dugme(view, "Yeniden dene"));
        await BekleAsync(() => w.Content is SettingsView);
        Assert.True(File.Exists(DbYolu));
        w.Close();
    }

    [AvaloniaFact]
    public async Task YerelVeritabani_TablolarKolonlarSorguYazmaReddiGeri()
    {
        VeritabaniniSil();
        await using (var ctx = await BaglamAsync())
        {
            await DatabaseInitializer.InitializeAsync(ctx);
            ctx.Classrooms.AddRange(new Classroom { Id = 11, SchoolId = 7, Name = "3-A" }, new Classroom { Id = 12, SchoolId = 7, Name = "3-B" });
            await ctx.SaveChangesAsync();
        }
        var w = Pencere();
        Nav.NavigateTo<SettingsView>();
        Tikla(w, Dugme((SettingsView)w.Content!, "Yerel Veritabanını Görüntüle"));
        var view = Assert.IsType<VeritabaniView>(w.Content);
        var vm = (VeritabaniViewModel)view.DataContext!;

        await BekleAsync(() => vm.Tablolar.Count > 0 && !vm.IsLoading);
        var siniflar = vm.Tablolar.Single(t => t.Ad == "Classrooms");
        Assert.Equal(2, siniflar.SatirSayisi);
        var liste = view.GetVisualDescendants().OfType<ListBox>().Single();
        liste.SelectedItem = siniflar;
        var grid = view.FindControl<DataGrid>("SonucGrid")!;
        await BekleAsync(() => vm.Sonuc is { Satirlar.Count: 2 } && !vm.IsLoading);
        Assert.Equal(["Id", "SchoolId", "Name"], grid.Columns.Select(c => (string)c.Header!));
        Assert.Equal(2, grid.ItemsSource!.Cast<object>().Count());
        Assert.Equal(["Id", "SchoolId", "Name"], vm.Kolonlar.Select(k => k.Ad));

        var kutu = view.FindControl<TextBox>("SorguKutusu")!;
        async Task CtrlEnterAsync(string sql)
        {
            kutu.Text = sql;
            kutu.Focus();
            w.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
            w.KeyRelease(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
            await BekleAsync(() => !vm.IsLoading);
        }
        await CtrlEnterAsync("SELECT Name FROM Classrooms WHERE Id = 12");
        Assert.False(vm.HataVar);
        Assert.Equal("3-B", Assert.Single(vm.Sonuc!.Satirlar)[0]);
        Assert.Equal("3-B", ((object?[])grid.ItemsSource!.Cast<object>().Single())[0]);

        await CtrlEnterAsync("DELETE FROM Classrooms");
        Assert.True(vm.HataVar);
        Assert.Contains("Salt okunur", vm.Durum);
        await using (var ctx = await BaglamAsync())
            Assert.Equal(2, await ctx.Classrooms.CountAsync());

        Tikla(w, Dugme(view, "Geri"));
        Assert.IsType<SettingsView>(w.Content);
        w.Close();
    }

    [AvaloniaFact]
    public void Navigasyon_GeriYiginiTurleriTutar()
    {
        var sp = new ServiceCollection().AddTransient<TextBlock>().AddTransient<Border>().AddTransient<Button>().BuildServiceProvider();
        var nav = new NavigationService(sp);
        var gosterilen = new List<Control>();
        nav.Navigated += gosterilen.Add;

        nav.GoBack();                    // empty stack: nothing happens
        nav.NavigateTo<TextBlock>();
        nav.NavigateTo<Border>();
        nav.NavigateTo<Border>();        // same screen again is not stacked
        nav.NavigateTo<Button>();
        nav.GoBack();
        nav.GoBack();
        nav.GoBack();

        Assert.Equal([typeof(TextBlock), typeof(Border), typeof(Border), typeof(Button), typeof(Border), typeof(TextBlock)],
            gosterilen.Select(v => v.GetType()));
        Assert.NotSame(gosterilen[2], gosterilen[4]); // re-resolved, not reused
    }

    [Fact]
    public void ApiAdresi_AyaraGoreSecilir_SonunaEgikCizgiEklenir()
    {
        Assert.Equal("http://127.0.0.1:5080/", new AppSettings().AktifApiBaseUrl());
        Assert.Equal("https://okul.example/api/",
            new AppSettings { UseLocalApi = false, ApiBaseUrl = "https://okul.example/api" }.AktifApiBaseUrl());
    }
}
