using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elravik.App;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data;
using Elravik.Data.Context;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Elravik.Tests.TestUygulamasi))]
// One program, one data folder, one receiver path: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elravik.Tests;

/// <summary>
/// [AvaloniaFact] tests run the program's own App: App.axaml (themes, resources, converters) and
/// App.axaml.cs (host, container, the desktop start-up: MainWindow, receiver monitor, update check,
/// 401 handling). Each test gets a new App on an empty data folder, talking through
/// appsettings.local.json to a fresh stand-in server (<see cref="Sunucu"/>). The program's data
/// folder and the desktop folder the shortcut goes to are moved into a temp folder before any test
/// code runs, so no test touches the user's own.
/// </summary>
public static class TestUygulamasi
{
    public static string Masaustu { get; private set; } = string.Empty;

    private static readonly ClassicDesktopStyleApplicationLifetime Omur = new();

    /// <summary>The stand-in server this test's App is pointed at.</summary>
    public static SunucuFixture Sunucu { get; private set; } = null!;

    [ModuleInitializer]
    internal static void KlasorleriAyir()
    {
        var kok = Directory.CreateTempSubdirectory("elravik-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(kok, "data"));
        // .NET reads the desktop folder from $XDG_CONFIG_HOME/user-dirs.dirs.
        var ayar = Directory.CreateDirectory(Path.Combine(kok, "config")).FullName;
        Masaustu = Directory.CreateDirectory(Path.Combine(kok, "Desktop")).FullName;
        File.WriteAllText(Path.Combine(ayar, "user-dirs.dirs"), $"XDG_DESKTOP_DIR=\"{Masaustu}\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ayar);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            SeriCift.HepsiniCikar();
            try { File.Delete(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json")); } catch { }
            try { Directory.Delete(kok, true); } catch { }
        };
    }

    /// <summary>
    /// Called once; the session builds a new App through the factory for every test (the default
    /// isolation), so the previous test's host and server are stopped and its data removed there.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure(() =>
        {
            Hazirla();
            return new Elravik.App.App();
        }).UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The program starts with the classic desktop lifetime (Program.cs) and App takes its desktop
        // branch only under one; the headless session sets up without one, so the builder is given
        // it as SetupWithLifetime would.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, Omur);
        return builder;
    }

    private static void Hazirla()
    {
        // The previous test's program is stopped as the program stops (App.axaml.cs): the receiver
        // closed, the hosted services stopped; and its update timer. Its host is not disposed, as
        // the program's is not.
        if (Elravik.App.App.Host is { } host)
        {
            host.Services.GetRequiredService<KumandaService>().Dispose();
            host.Services.GetRequiredService<UpdateService>().Dispose();
            host.StopAsync().GetAwaiter().GetResult();
        }
        Sunucu?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        SeriCift.HepsiniCikar();

        SqliteConnection.ClearAllPools();
        foreach (var yol in Directory.EnumerateFileSystemEntries(DbPaths.GetAppDataDirectory()).Where(y => Path.GetFileName(y) != "logs"))
        {
            if (Directory.Exists(yol)) Directory.Delete(yol, true);
            else File.Delete(yol);
        }

        Sunucu = SunucuFixture.BaslatAsync().GetAwaiter().GetResult();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"), JsonSerializer.Serialize(new
        {
            AppSettings = new { LocalApiBaseUrl = Sunucu.BaseUrl },
            UpdaterSettings = new { VersionCheckUrl = Sunucu.ManifestUrl }
        }));
    }

    public static T Al<T>() where T : notnull => Elravik.App.App.GetService<T>();

    public static ElravikDbContext Db() => Al<IDbContextFactory<ElravikDbContext>>().CreateDbContext();

    public static MainWindow Pencere => (MainWindow)Omur.MainWindow!;

    public static object? Ekran => Pencere.FindControl<ContentControl>("RootContent")!.Content;

    /// <summary>Shows the main window as the program does at start and waits for the first screen after the splash.</summary>
    public static async Task<SettingsView> AcAsync()
    {
        Pencere.Show();
        await BekleAsync(() => Ekran is SettingsView or HomeView);
        return Assert.IsType<SettingsView>(Ekran);
    }

    /// <summary>Opens a screen through the program's navigation and gives it with its view model.</summary>
    public static (TView View, TVm Vm) Git<TView, TVm>() where TView : Control
    {
        Al<INavigationService>().NavigateTo<TView>();
        var view = Assert.IsType<TView>(Ekran);
        Pencere.UpdateLayout();
        Dispatcher.UIThread.RunJobs();   // the screen's Loaded work starts
        return (view, (TVm)view.DataContext!);
    }

    /// <summary>Logs in with the seed teacher on the Settings screen; the stand-in refuses for the licence, the session stays.</summary>
    public static async Task GirisAsync()
    {
        if (Ekran is not SettingsView) Git<SettingsView, SettingsViewModel>();
        var vm = (SettingsViewModel)((SettingsView)Ekran!).DataContext!;
        vm.KurumKodu = SunucuFixture.Telefon;
        vm.Sifre = SunucuFixture.Sifre;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.StartsWith("Lisans süresi dolmuş", vm.LoginError);
    }

    /// <summary>Logs in, then pulls the seed's classrooms, students, remotes, categories and tests.</summary>
    public static async Task GirisVeSenkronAsync()
    {
        await AcAsync();
        await GirisAsync();
        await Al<SenkronService>().FullPullAsync(SunucuFixture.OkulId);
    }

    public static async Task BekleAsync(Func<bool> kosul, int saniye = 20)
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

    /// <summary>The button that shows the text (its content or a TextBlock inside it).</summary>
    public static Button Dugme(string metin, Control? kok = null)
    {
        kok ??= Pencere;
        kok.UpdateLayout();
        return kok.GetVisualDescendants().OfType<Button>()
            .First(b => b.Content as string == metin || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == metin));
    }

    /// <summary>A mouse click in the middle of the control, as a user clicks it.</summary>
    public static void Tikla(Control c)
    {
        var w = Pencere;
        c.BringIntoView();
        w.UpdateLayout();
        Assert.True(c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    public static bool Gorunur(string metin) =>
        Pencere.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == metin && t.IsEffectivelyVisible);
}
