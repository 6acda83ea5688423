/*
 * Drives the program's own App headlessly through TestUygulamasi to check start-up: database
 * creation and the desktop shortcut, the splash clearing yesterday's remote assignments and absent
 * marks, the single-instance lock, recovery from a damaged database file, the read-only database
 * viewer, the navigation back stack and the choice of API base address. Each AvaloniaFact gets a
 * fresh App on an emptied data folder, so tests seed their own rows through Db() and wait for
 * screen changes with BekleAsync instead of awaiting the program. The damaged-database tests share
 * BozukAcAsync, which writes the bytes before the window is first shown, so the first splash opens
 * them.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Elravik.App.Configuration;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

/// <summary>Start-up, the damaged-database recovery and the local database viewer, run through the program's own App.</summary>
public class ShellTests
{
    /// <summary>
    /// Read once when the class loads; it points into the temp data folder because TestUygulamasi's
    /// module initializer has moved that folder before any test code runs.
    /// </summary>
    private static readonly string DbYolu = DbPaths.GetDatabasePath();

    [AvaloniaFact]
    public async Task Acilis_VeritabaniniKurar_SonrakiAcilisGuncelBulurGunuTemizler_OturumYoksaAyarlar()
    {
        // The desktop folder is not emptied between tests (Hazirla only clears the app data
        // folder), so the shortcut is deleted first to prove that this start-up writes it.
        File.Delete(Path.Combine(TestUygulamasi.Masaustu, "elravik.desktop"));
        await TestUygulamasi.AcAsync();
        Assert.True(File.Exists(DbYolu));
        Assert.Contains("Exec=", File.ReadAllText(Path.Combine(TestUygulamasi.Masaustu, "elravik.desktop")));

        // Yesterday's remote assignment and absent mark; the next start's splash drops them.
        await using (var ctx = TestUygulamasi.Db())
        {
            // A second initialization straight after start must report UpToDate, which shows
            // start-up already built the schema before the row below is added.
            Assert.Equal(DatabaseInitResult.UpToDate, (await DatabaseInitializer.InitializeAsync(ctx)).Result);
            // Both the remote serial and the absent mark are dated yesterday; SingleAsync below
            // relies on this being the only student row.
            ctx.Students.Add(new Student { Id = 5, ClassroomId = 1, SchoolId = 1, NameSurname = "Dün",
                JoystickSerialNumber = "EV1", JoystickAssignedDate = DateTime.Today.AddDays(-1), AbsentDate = DateTime.Today.AddDays(-1) });
            await ctx.SaveChangesAsync();
        }
        // Going back to InitView reruns the splash as the next program start would, without
        // building a new App.
        TestUygulamasi.Al<INavigationService>().NavigateTo<InitView>();
        // With no logged-in session the splash ends on SettingsView, so reaching it means its
        // clean-up has run.
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SettingsView);
        await using (var ctx = TestUygulamasi.Db())
        {
            var ogrenci = await ctx.Students.SingleAsync();
            Assert.Null(ogrenci.JoystickSerialNumber);
            Assert.Null(ogrenci.AbsentDate);
        }
    }

    [AvaloniaFact]
    public void IkinciKopya_MesajYazipCikar()
    {
        var kilitYolu = Path.Combine(DbPaths.GetAppDataDirectory(), "elravik.lock");
        // FileShare.None holds the lock file as a running first instance would, and the using
        // keeps it held until the test ends.
        using var ilkKopya = new FileStream(kilitYolu, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Main is located by reflection on the App assembly by its full type name and is invoked
        // below with an empty argument array.
        var main = typeof(Elravik.App.App).Assembly.GetType("Elravik.App.Program")!.GetMethod("Main", BindingFlags.Public | BindingFlags.Static)!;
        // Console.Error is swapped for a StringWriter to capture what Main writes; the finally
        // restores it even if Main throws, so later tests write to the real stream.
        var eski = Console.Error;
        var yazilan = new StringWriter();
        Console.SetError(yazilan);
        try { main.Invoke(null, [Array.Empty<string>()]); }
        finally { Console.SetError(eski); }
        Assert.Contains("ElraVik zaten çalışıyor", yazilan.ToString());
    }

    /// <summary>Puts a damaged file where the database goes, starts the program and waits for the error.</summary>
    private static async Task<InitViewModel> BozukAcAsync(byte[] icerik)
    {
        // Writing before Show means the splash's first open meets this file rather than a database
        // it has created.
        File.WriteAllBytes(DbYolu, icerik);
        TestUygulamasi.Pencere.Show();
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is InitView { DataContext: InitViewModel { HasError: true } });
        var vm = (InitViewModel)((InitView)TestUygulamasi.Ekran!).DataContext!;
        // "not a database" is SQLite's error for a file without a valid header, passed through to
        // StatusText.
        Assert.Contains("not a database", vm.StatusText);
        return vm;
    }

    [AvaloniaFact]
    public async Task BozukVeritabani_Yenile_DosyalariKenaraAlirYeniVeritabaniylaAcar()
    {
        // 8192 random bytes stand for a file whose header SQLite cannot read.
        var cop = new byte[8192];
        Random.Shared.NextBytes(cop);
        await BozukAcAsync(cop);

        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Veritabanını yenile"));
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SettingsView);
        // Exactly one file with the "elravik.db.bozuk-" prefix must sit beside the database, and
        // its bytes equal the input, so the damaged file was moved aside unchanged.
        var kenar = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DbYolu)!, "elravik.db.bozuk-*"));
        Assert.Equal(cop, File.ReadAllBytes(kenar));
        await using var ctx = TestUygulamasi.Db();
        Assert.Equal(DatabaseInitResult.UpToDate, (await DatabaseInitializer.InitializeAsync(ctx)).Result);
    }

    [AvaloniaFact]
    public async Task BozukVeritabani_YenidenDene_TekrarDener()
    {
        // A second kind of damage: a short text prefix padded to just over 4 KiB.
        var vm = await BozukAcAsync("bozuk"u8.ToArray().Concat(new byte[4096]).ToArray());

        // Clearing StatusText lets the wait below tell a new error from the one already shown.
        vm.StatusText = "";
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Yeniden dene"));
        await TestUygulamasi.BekleAsync(() => vm.HasError && vm.StatusText.Length > 0);
        Assert.Contains("not a database", vm.StatusText);

        // Once the file is fixed (here: gone), the same button gets past the error.
        SqliteConnection.ClearAllPools();
        // ClearAllPools first closes pooled SQLite connections that may still hold the file open,
        // so it can be deleted.
        File.Delete(DbYolu);
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Yeniden dene"));
        await TestUygulamasi.BekleAsync(() => TestUygulamasi.Ekran is SettingsView);
        Assert.True(File.Exists(DbYolu));
    }

    [AvaloniaFact]
    public async Task YerelVeritabani_TablolarKolonlarSorguYazmaReddiGeri()
    {
        await TestUygulamasi.AcAsync();
        await using (var ctx = TestUygulamasi.Db())
        {
            // Two classrooms with known ids and names; the row count and query results below are
            // checked against them.
            ctx.Classrooms.AddRange(new Classroom { Id = 11, SchoolId = 7, Name = "3-A" }, new Classroom { Id = 12, SchoolId = 7, Name = "3-B" });
            await ctx.SaveChangesAsync();
        }
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Yerel Veritabanını Görüntüle"));
        // The button switches screens synchronously, so Ekran is checked without waiting.
        var view = Assert.IsType<VeritabaniView>(TestUygulamasi.Ekran);
        var vm = (VeritabaniViewModel)view.DataContext!;

        await TestUygulamasi.BekleAsync(() => vm.Tablolar.Count > 0 && !vm.IsLoading);
        var siniflar = vm.Tablolar.Single(t => t.Ad == "Classrooms");
        Assert.Equal(2, siniflar.SatirSayisi);
        var liste = view.GetVisualDescendants().OfType<ListBox>().Single();
        // Selecting through the ListBox, not the view model, exercises the binding that loads the
        // table into SonucGrid.
        liste.SelectedItem = siniflar;
        var grid = view.FindControl<DataGrid>("SonucGrid")!;
        await TestUygulamasi.BekleAsync(() => vm.Sonuc is { Satirlar.Count: 2 } && !vm.IsLoading);
        // Columns come in the entity's order, Id, SchoolId, Name, both as grid headers and in
        // Kolonlar.
        Assert.Equal(["Id", "SchoolId", "Name"], grid.Columns.Select(c => (string)c.Header!));
        Assert.Equal(2, grid.ItemsSource!.Cast<object>().Count());
        Assert.Equal(["Id", "SchoolId", "Name"], vm.Kolonlar.Select(k => k.Ad));

        var w = TestUygulamasi.Pencere;
        var kutu = view.FindControl<TextBox>("SorguKutusu")!;
        // Sets the text, focuses the box and sends a Ctrl+Enter press and release through the
        // window, so the key route runs the query; then waits for loading to end.
        async Task CtrlEnterAsync(string sql)
        {
            kutu.Text = sql;
            kutu.Focus();
            w.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
            w.KeyRelease(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
            await TestUygulamasi.BekleAsync(() => !vm.IsLoading);
        }
        await CtrlEnterAsync("SELECT Name FROM Classrooms WHERE Id = 12");
        Assert.False(vm.HataVar);
        Assert.Equal("3-B", Assert.Single(vm.Sonuc!.Satirlar)[0]);
        // Each grid item is an object?[] row, so index 0 is the single selected column.
        Assert.Equal("3-B", ((object?[])grid.ItemsSource!.Cast<object>().Single())[0]);

        // The DELETE is refused: HataVar is set, Durum says "Salt okunur", and a separate context
        // still counts 2 rows.
        await CtrlEnterAsync("DELETE FROM Classrooms");
        Assert.True(vm.HataVar);
        Assert.Contains("Salt okunur", vm.Durum);
        await using (var ctx = TestUygulamasi.Db())
            Assert.Equal(2, await ctx.Classrooms.CountAsync());

        // Taken off the window and put back, the view shows the table again, read anew.
        await using (var ctx = TestUygulamasi.Db())
        {
            ctx.Classrooms.Add(new Classroom { Id = 13, SchoolId = 7, Name = "3-C" });
            await ctx.SaveChangesAsync();
        }
        var icerik = TestUygulamasi.Pencere.FindControl<ContentControl>("RootContent")!;
        // Clearing and restoring RootContent detaches and reattaches the view; the grid reaching
        // three rows shows the reattach rereads the table rather than keeping the old result.
        icerik.Content = null;
        icerik.Content = view;
        await TestUygulamasi.BekleAsync(() => grid.ItemsSource?.Cast<object>().Count() == 3);

        // Searching within the view picks this screen's own "Geri" button; back lands on
        // SettingsView, the screen that opened the viewer.
        TestUygulamasi.Tikla(TestUygulamasi.Dugme("Geri", view));
        Assert.IsType<SettingsView>(TestUygulamasi.Ekran);
    }

    [AvaloniaFact]
    public void Navigasyon_GeriYiginiTurleriTutar()
    {
        var nav = TestUygulamasi.Al<INavigationService>();
        var gosterilen = new List<Control>();
        // Every control the service shows, including ones shown by GoBack, is recorded in order.
        nav.Navigated += gosterilen.Add;

        nav.GoBack();                    // empty stack: nothing happens
        nav.NavigateTo<SettingsView>();
        nav.NavigateTo<HomeView>();
        nav.NavigateTo<HomeView>();      // same screen again is not stacked
        nav.NavigateTo<VeritabaniView>();
        nav.GoBack();
        nav.GoBack();
        nav.GoBack();

        // Trace: the first GoBack raises nothing; Settings, Home, Home, Veritabani are shown, but
        // the repeated Home adds no stack entry, so two GoBacks land on Home then Settings and the
        // third again raises nothing.
        Assert.Equal([typeof(SettingsView), typeof(HomeView), typeof(HomeView), typeof(VeritabaniView), typeof(HomeView), typeof(SettingsView)],
            gosterilen.Select(v => v.GetType()));
        // Index 2 is the repeated Home and index 4 the one GoBack showed; being different
        // instances shows the stack keeps types and builds a new view.
        Assert.NotSame(gosterilen[2], gosterilen[4]); // re-resolved, not reused
        Assert.Same(gosterilen[^1], TestUygulamasi.Ekran);
    }

    [Fact]
    public void ApiAdresi_AyaraGoreSecilir_SonunaEgikCizgiEklenir()
    {
        // Default settings pick the local address, which already ends with a slash.
        Assert.Equal("http://127.0.0.1:5080/", new AppSettings().AktifApiBaseUrl());
        // With UseLocalApi false, ApiBaseUrl is used and a missing trailing slash is appended.
        Assert.Equal("https://okul.example/api/",
            new AppSettings { UseLocalApi = false, ApiBaseUrl = "https://okul.example/api" }.AktifApiBaseUrl());
    }
}
