using Elravik.App;
using Elravik.App.Configuration;
using Elravik.App.Services;
using Elravik.App.Services.Api;
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.Tests;

/// <summary>The services joined as App.axaml.cs joins them, on a temp database, against a stand-in server.</summary>
public sealed class SenkronOrtami : IAsyncDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("elravik-senkron-").FullName;
    public SunucuFixture Sunucu { get; private set; } = null!;
    public ServiceProvider Sp { get; private set; } = null!;
    public T Al<T>() where T : notnull => Sp.GetRequiredService<T>();
    public ElravikDbContext Db() => Al<IDbContextFactory<ElravikDbContext>>().CreateDbContext();

    public static async Task<SenkronOrtami> KurAsync(Action<IServiceCollection>? ek = null)
    {
        var o = new SenkronOrtami { Sunucu = await SunucuFixture.BaslatAsync() };
        var s = new ServiceCollection();
        var url = new Uri(o.Sunucu.BaseUrl);
        s.AddLogging();
        s.Configure<AppSettings>(a => a.LocalApiBaseUrl = o.Sunucu.BaseUrl);
        s.Configure<UpdaterSettings>(_ => { });
        s.AddDbContextFactory<ElravikDbContext>(b => b.UseSqlite($"Data Source={Path.Combine(o._klasor, "e.db")}"), ServiceLifetime.Singleton);
        s.AddSingleton<AppSession>();
        s.AddSingleton<ITokenProvider, TokenProvider>();
        s.AddSingleton<KumandaService>();
        s.AddSingleton<UpdateService>();
        s.AddSingleton<SenkronService>();
        s.AddTransient<AuthHandler>();
        s.AddHttpClient<IAuthApi, AuthApi>(c => c.BaseAddress = url);
        s.AddHttpClient<ISchoolApi, SchoolApi>(c => c.BaseAddress = url).AddHttpMessageHandler<AuthHandler>();
        s.AddHttpClient<IQuestionApi, QuestionApi>(c => c.BaseAddress = url).AddHttpMessageHandler<AuthHandler>();
        s.AddHttpClient("update");
        ek?.Invoke(s);
        o.Sp = s.BuildServiceProvider();
        await using var ctx = o.Db();
        await DatabaseInitializer.InitializeAsync(ctx);
        return o;
    }

    /// <summary>Logs in with the seed teacher and sets the token, as the login does.</summary>
    public async Task<int> GirisAsync()
    {
        var r = await Al<IAuthApi>().LoginAsync(SunucuFixture.Telefon, SunucuFixture.Sifre);
        Al<ITokenProvider>().SetToken(r.ReturnData!.Token!, r.ReturnData.TokenExpire);
        return r.ReturnData.SchoolId;
    }

    public async ValueTask DisposeAsync()
    {
        await Sp.DisposeAsync();
        await Sunucu.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch { }
    }
}

public class SenkronTests
{
    [Fact]
    public async Task PullSunucuVerisiniYazarYerelIsaretleriKorur()
    {
        await using var o = await SenkronOrtami.KurAsync();
        var okul = await o.GirisAsync();
        var bugun = DateTime.Today.AddHours(9);
        await using (var ctx = o.Db())
        {
            ctx.Classrooms.Add(new Classroom { Id = 99, SchoolId = okul, Name = "eski" });
            ctx.Students.AddRange(
                new Student { Id = 1101, ClassroomId = 11, NameSurname = "eski ad", AbsentDate = bugun, JoystickAssignedDate = bugun },
                new Student { Id = 9999, ClassroomId = 99, NameSurname = "sunucuda yok" });
            await ctx.SaveChangesAsync();
        }

        await o.Al<SenkronService>().FullPullAsync(okul);

        await using (var ctx = o.Db())
        {
            Assert.Equal([11, 12], await ctx.Classrooms.OrderBy(c => c.Id).Select(c => c.Id).ToListAsync());
            Assert.Equal(7, await ctx.Students.CountAsync());
            Assert.Equal(7, await ctx.Joysticks.CountAsync());
            Assert.Equal(4, await ctx.Categories.CountAsync());
            var ali = await ctx.Students.SingleAsync(s => s.Id == 1101);
            Assert.Equal(("Ali Demir", "EV000101", bugun, bugun), (ali.NameSurname, ali.JoystickSerialNumber, ali.AbsentDate, ali.JoystickAssignedDate));
        }
        Assert.Equal([201, 202, 301, 401], (await TestCacheDosyasi.OkuAsync()).Select(t => t.Id).Order());
        Assert.NotNull(o.Al<AppSession>().LastSyncAt);
    }

    [Fact]
    public async Task PullHatadaVeIptaldeFirlatir()
    {
        await using var o = await SenkronOrtami.KurAsync();
        var okul = await o.GirisAsync();
        var senkron = o.Al<SenkronService>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => senkron.FullPullAsync(okul, new CancellationToken(true)));
        await o.Sunucu.DisposeAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => senkron.FullPullAsync(okul));
        Assert.Null(o.Al<AppSession>().LastSyncAt);
    }

    [Fact]
    public async Task CevaplarYalnizcaSunucuKabulEdinceAktarilir()
    {
        await using var o = await SenkronOrtami.KurAsync();
        var senkron = o.Al<SenkronService>();
        QuestionAnswer Cevap(int ogrenci) => new() { QuizId = Guid.NewGuid(), TestId = 201, ClassroomId = 11, StudentId = ogrenci, QuestionId = 2011, Answer = "B", LocalAnswerTime = DateTime.Now };
        await using (var ctx = o.Db()) { ctx.QuestionAnswers.Add(Cevap(1101)); await ctx.SaveChangesAsync(); }

        var baslat = senkron.StartAsync(CancellationToken.None);
        Assert.True(baslat.IsCompleted);
        Assert.Equal(0, await senkron.BekleyenleriGonderAsync()); // no token: nothing is sent
        await o.GirisAsync();
        Assert.Equal(1, await senkron.BekleyenleriGonderAsync());
        await using (var ctx = o.Db()) { ctx.QuestionAnswers.Add(Cevap(424242)); await ctx.SaveChangesAsync(); }
        Assert.Equal(0, await senkron.BekleyenleriGonderAsync()); // server refuses the unknown student

        await using (var ctx = o.Db())
            Assert.Equal([true, false], await ctx.QuestionAnswers.OrderBy(a => a.Id).Select(a => a.IsTransferred).ToListAsync());
        await senkron.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
    }
}
