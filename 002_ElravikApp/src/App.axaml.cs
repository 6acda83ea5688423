/*
 * Builds and starts a generic host, then attaches the desktop lifetime to it. The host holds
 * configuration, Serilog logging, the SQLite context factory, typed API clients, and the views and
 * view models. OnFrameworkInitializationCompleted calls BuildHost and Host.Start before resolving
 * anything, because the static Services accessor throws until Host is assigned. It then resolves
 * MainWindow and starts KumandaService's monitor and UpdateService's periodic check. It also
 * subscribes to AuthHandler.TokenInvalidated, so a rejected token redirects to SettingsView once
 * per session using a flag on the singleton AppSession, which keeps in-memory state for the
 * running process.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Elravik.App.Configuration;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.App.ViewModels;
using Elravik.App.Views;
using Elravik.Data.Context;
using Serilog;
using System;

namespace Elravik.App;

public class App : Application
{
    /// <summary>
    /// Null until OnFrameworkInitializationCompleted assigns it, and the private setter keeps other
    /// code from replacing it.
    /// </summary>
    public static IHost? Host { get; private set; }

    /// <summary>
    /// Any call before BuildHost has returned throws InvalidOperationException instead of yielding
    /// null.
    /// </summary>
    public static IServiceProvider Services =>
        Host?.Services ?? throw new InvalidOperationException("Host henüz başlatılmadı.");

    /// <summary>
    /// GetRequiredService throws if T was never registered in BuildHost.
    /// </summary>
    public static T GetService<T>() where T : notnull
        => Services.GetRequiredService<T>();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Host = BuildHost();
        // Start blocks until every hosted service has started, so SenkronService starts here,
        // before MainWindow is resolved.
        Host.Start();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // MainWindow is registered as a singleton, so this is the same instance any later
            // resolve returns.
            desktop.MainWindow = Services.GetRequiredService<MainWindow>();

            // Kumanda monitörü — uygulama ömrü boyunca yaşar
            Services.GetRequiredService<KumandaService>().StartAutoMonitor();

            // Periyodik güncelleme kontrolü
            Services.GetRequiredService<UpdateService>().StartPeriodicCheck();

            // 401 → giriş ekranına git
            AuthHandler.TokenInvalidated += OnTokenInvalidated;

            // Disposes KumandaService explicitly and blocks on StopAsync so hosted services stop
            // before exit. Any exception is swallowed so it cannot interrupt shutdown.
            desktop.ShutdownRequested += (_, _) =>
            {
                try
                {
                    Services.GetRequiredService<KumandaService>().Dispose();
                    Host?.StopAsync().GetAwaiter().GetResult();
                }
                catch { /* kapanıyor — sessizce geç */ }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Sunucu 401 dönünce: giriş ekranına yönlendir (oturum başına bir kez).
    /// </summary>
    private static void OnTokenInvalidated()
    {
        // The event fires on whatever thread ran the HTTP call. Post queues this work on the UI
        // thread, so the flag check-and-set and the navigation run one callback at a time.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var sess = Services.GetRequiredService<AppSession>();
                // If three requests get 401 together, three callbacks are queued. The first sets
                // the flag and navigates, and the other two return here.
                if (sess.OturumDusmesiBildirildi) return;
                sess.OturumDusmesiBildirildi = true;

                Log.Warning("Sunucu token'ı reddetti — giriş ekranına yönlendiriliyor");

                Services.GetRequiredService<INavigationService>().NavigateTo<SettingsView>();
            }
            catch (Exception ex) { Log.Error(ex, "Oturum sona erdi yönlendirmesi başarısız"); }
        });
    }

    private static IHost BuildHost()
    {
        // Sources added later win, so appsettings.local.json overrides appsettings.json and
        // anything the builder loaded by default.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();

        builder.Configuration
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: true);

        // The global logger is assigned before services are registered. HttpClient, Microsoft and
        // System events below Warning are filtered out. The log file rolls daily, with the date
        // inserted into the "app-.log" name, and up to 31 files are kept.
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(builder.Configuration)
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft",                   Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System",                      Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console()
            .WriteTo.File(
                path: Path.Combine(Elravik.Data.DbPaths.GetLogDirectory(), "app-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824L,   // 1 GB per dosya
                retainedFileCountLimit: 31,           // 31 dosya saklanır
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // With no arguments, AddSerilog routes ILogger output through the static Log.Logger
        // configured above, so that assignment must come first.
        builder.Services.AddSerilog();
        builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
        builder.Services.Configure<UpdaterSettings>(builder.Configuration.GetSection("UpdaterSettings"));

        // Bound eagerly, separately from the options registration, because the base URL is needed
        // now for the HttpClient setup. A missing section falls back to a default AppSettings.
        // Clients keep this URL even if reloadOnChange later changes the file.
        var settings = builder.Configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
        // The Uri constructor throws if the configured string is not an absolute URI, which aborts
        // host building.
        var baseUrl = new Uri(settings.AktifApiBaseUrl());
        if (settings.UseLocalApi)
            Log.Warning("YEREL API kullanılıyor: {Url} (AppSettings:UseLocalApi = true)", baseUrl);
        else
            Log.Information("API: {Url}", baseUrl);

        // Merkezi DB
        builder.Services.AddDbContextFactory<ElravikDbContext>(opt => opt
            .UseSqlite(Elravik.Data.DbPaths.BuildConnectionString())
            .AddInterceptors(new SqlitePragmaInterceptor(busyTimeoutMs: 3000)),
            ServiceLifetime.Singleton);

        // Servisler
        builder.Services.AddSingleton<AppSession>();
        // Every service in this block is a singleton, so one instance is shared by all views and
        // view models for the whole run.
        builder.Services.AddSingleton<ITokenProvider, TokenProvider>();
        builder.Services.AddSingleton<KumandaService>();
        builder.Services.AddSingleton<INavigationService, NavigationService>();
        builder.Services.AddSingleton<MediaCacheService>();
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<DesktopShortcutService>();
        builder.Services.AddSingleton<GunlukSifirlamaService>();

        // SenkronService — singleton (pull istekleri için). HostedService olarak da
        // register ederek Host lifecycle'a bağlı çalışmasını sağlıyoruz (Start IHost.Start
        // sonrası tetiklenir). Aynı instance.
        builder.Services.AddSingleton<SenkronService>();
        // The factory returns the already-registered singleton, so pull requests and the host
        // lifecycle use one SenkronService instance rather than two.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SenkronService>());

        // AuthHandler — API client'larına eklenen mesaj handler'ı
        builder.Services.AddTransient<AuthHandler>();

        // AuthApi — AuthHandler yok
        // HTTP timeout: 20 sn
        var apiTimeout = TimeSpan.FromSeconds(20);
        // Also applied to the "media" client below.
        var uzunTimeout = TimeSpan.FromSeconds(60); // dosya / soru paketi

        // IAuthApi is the only typed client here without AuthHandler in its pipeline.
        builder.Services.AddHttpClient<IAuthApi, AuthApi>(c =>
        {
            c.BaseAddress = baseUrl;
            c.Timeout     = apiTimeout;
        });

        // AuthHandler is registered transient above, as AddHttpMessageHandler needs, because the
        // factory creates a fresh handler for each pipeline it builds.
        builder.Services.AddHttpClient<ISchoolApi, SchoolApi>(c =>
        {
            c.BaseAddress = baseUrl;
            c.Timeout     = apiTimeout;
        }).AddHttpMessageHandler<AuthHandler>();

        builder.Services.AddHttpClient<IQuestionApi, QuestionApi>(c =>
        {
            c.BaseAddress = baseUrl;
            // The question client uses the 60-second timeout, while the auth and school clients
            // use 20 seconds.
            c.Timeout     = uzunTimeout;
        }).AddHttpMessageHandler<AuthHandler>();

        // Media downloads
        builder.Services.AddHttpClient("media", c => { c.Timeout = uzunTimeout; });

        // Update downloads
        builder.Services.AddHttpClient("update");

        // Audio Engine (platform bağımlı)
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // The platform check runs once at startup. Windows gets NAudioPlayer, and every other
            // OS gets VlcAudioPlayer.
            builder.Services.AddSingleton<IAudioPlayer, NAudioPlayer>();
        }
        else
        {
            builder.Services.AddSingleton<IAudioPlayer, VlcAudioPlayer>();
        }

        // Shell
        builder.Services.AddSingleton<MainWindow>();

        // Views (Transient)
        builder.Services.AddTransient<InitView>();
        // Views and view models are transient, so each resolve, including each navigation, creates
        // a new instance.
        builder.Services.AddTransient<SettingsView>();
        builder.Services.AddTransient<HomeView>();
        builder.Services.AddTransient<SelectClassroomView>();
        builder.Services.AddTransient<TestSelectView>();
        builder.Services.AddTransient<QuestionAnswerView>();
        builder.Services.AddTransient<ReportsView>();
        builder.Services.AddTransient<VeritabaniView>();

        // ViewModels (Transient)
        builder.Services.AddTransient<InitViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<HomeViewModel>();
        builder.Services.AddTransient<SelectClassroomViewModel>();
        builder.Services.AddTransient<TestSelectViewModel>();
        builder.Services.AddTransient<QuestionAnswerViewModel>();
        builder.Services.AddTransient<ReportsViewModel>();
        builder.Services.AddTransient<VeritabaniViewModel>();

        // Build only constructs the host. Hosted services start later, when the caller invokes
        // Host.Start.
        return builder.Build();
    }
}

/// <summary>
/// Plain mutable properties with no locking. Nothing here is persisted, so all of it resets when
/// the process restarts.
/// </summary>
public class AppSession
{
    public Elravik.Data.Entities.Setting? CurrentSetting { get; set; }
    /// <summary>
    /// True only when a setting is loaded and its Token is neither null nor empty.
    /// </summary>
    public bool IsLogged => CurrentSetting is not null && !string.IsNullOrEmpty(CurrentSetting.Token);
    /// <summary>Lisans tarihi geçmiş mi (local DB EndDate kontrolü)</summary>
    public bool LisansExpired => CurrentSetting?.EndDate is { } endDate && endDate <= DateTime.Now;

    /// <summary>Öğretmen joystick'i</summary>
    public string? TeacherJoystickSerial { get; set; }

    /// <summary>Test seçim akışında seçilen sınıf</summary>
    public Elravik.Data.Entities.Classroom? SelectedClassroom { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it before any selection is made.
    /// </summary>
    public List<Elravik.Data.Entities.Student> SelectedStudents { get; set; } = new();
    /// <summary>
    /// Guid.Empty until a quiz assigns it.
    /// </summary>
    public Guid CurrentQuizId { get; set; }

    /// <summary>Server'daki TestDefinition ID</summary>
    public int? SelectedTestId { get; set; }
    public string? SelectedTestName { get; set; }
    public int? SelectedCategoryId { get; set; }
    /// <summary>
    /// Starts empty, like SelectedStudents.
    /// </summary>
    public List<Elravik.Shared.Dtos.QuestionDto> SelectedTestQuestions { get; set; } = new();

    /// <summary>Seçilen test önizleme videosu yolu</summary>
    public string? SelectedTestVideoPath { get; set; }

    /// <summary>StartTest akışının yoklama sonrası hedefi</summary>
    public PostYoklamaFlow PostYoklamaFlow { get; set; }

    /// <summary>Kumanda atama modu açık mı</summary>
    public bool IsKumandaAtamaModu { get; set; }

    /// <summary>Son senkronizasyon zamanı</summary>
    public DateTime? LastSyncAt { get; set; }

    /// <summary>
    /// Kullanıcının UI'dan "Sonra" dediği güncelleme sürümü.
    /// </summary>
    public string? DismissedUpdateVersion { get; set; }

    /// <summary>
    /// Aynı uygulama oturumunda 401 sonrası yönlendirme sadece BİR KEZ yapılsın diye flag.
    /// </summary>
    public bool OturumDusmesiBildirildi { get; set; }

    /// <summary>
    /// Bu oturumda (uygulama açıkken) yoklama alınan sınıf ID'leri.
    /// Uygulama kapanınca temizlenir (in-memory).
    /// </summary>
    public HashSet<int> YoklamaAlinanSiniflarBuOturum { get; } = new();

    /// <summary>
    /// Sınıf ID'sine göre atanmış paket bilgisi (in-memory).
    /// </summary>
    public Dictionary<int, (string, string)> ClassroomAssignedBags { get; } = new();
}
