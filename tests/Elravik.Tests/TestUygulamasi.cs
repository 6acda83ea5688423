using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Elravik.App;

[assembly: AvaloniaTestApplication(typeof(Elravik.Tests.TestUygulamasi))]

namespace Elravik.Tests;

/// <summary>
/// [AvaloniaFact] tests run under the program's own App: App.axaml (themes, resources, converters)
/// and App.axaml.cs (host, DI). The program's data (db, lock, logs) and the desktop folder the
/// shortcut goes to are moved into a temp folder before any test code runs, so no test touches
/// the user's own.
/// </summary>
public static class TestUygulamasi
{
    public static string Masaustu { get; private set; } = string.Empty;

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
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(kok, true); } catch { } };
    }

    /// <summary>
    /// Called for every test (the default isolation builds a new App, and so a new host, per test):
    /// the previous test's host is stopped first.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        try
        {
            Elravik.App.App.Host?.StopAsync().GetAwaiter().GetResult();
            Elravik.App.App.Host?.Dispose();
        }
        catch { /* the next test gets a new host anyway */ }
        return AppBuilder.Configure<Elravik.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
