using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Tests;

public class DataTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("elravik-data-").FullName;
    private string DbYolu => Path.Combine(_klasor, "elravik.db");

    private ElravikDbContext Baglam() => new(new DbContextOptionsBuilder<ElravikDbContext>()
        .UseSqlite($"Data Source={DbYolu}").Options);

    private void Calistir(string sql)
    {
        using var conn = new SqliteConnection($"Data Source={DbYolu};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch { }
    }

    [Fact]
    public async Task GecmissizEskiVeritabaniDevralinirVeEksikKolonOnarilir()
    {
        // Migration geçmişi olmayan eski şema: EnsureCreated ile kurulup bir kolonu düşürülmüş.
        await using (var ctx = Baglam()) await ctx.Database.EnsureCreatedAsync();
        Calistir("INSERT INTO Students (Id, ClassroomId, SchoolId, NameSurname) VALUES (7, 1, 1, 'Eski');" +
                 "ALTER TABLE Students DROP COLUMN AbsentDate;");
        SqliteConnection.ClearAllPools();

        await using var ctx2 = Baglam();
        var rapor = await DatabaseInitializer.InitializeAsync(ctx2);

        Assert.Equal(DatabaseInitResult.Baselined, rapor.Result);
        Assert.Contains(rapor.SchemaNotes, n => n.Contains("Students.AbsentDate"));
        var ogrenci = await ctx2.Students.SingleAsync();
        Assert.Equal("Eski", ogrenci.NameSurname);
        Assert.Null(ogrenci.AbsentDate);
    }

    [Fact]
    public async Task SaltOkunurSorguGizliYazmayiReddederSiniriKeser()
    {
        await using (var ctx = Baglam())
        {
            await DatabaseInitializer.InitializeAsync(ctx);
            ctx.Classrooms.Add(new Classroom { Id = 1, Name = "5-A" });
            ctx.JoystickLogs.AddRange(Enumerable.Range(0, 1001).Select(_ => new JoystickLog { PressDate = DateTime.Now }));
            await ctx.SaveChangesAsync();
        }
        SqliteConnection.ClearAllPools();

        // Salt okunur bağlantı, izinli bir komutla gelen yazmayı da reddeder.
        await Assert.ThrowsAsync<SqliteException>(() => SaltOkunurSorgu.CalistirAsync(DbYolu, "WITH x AS (SELECT 1) INSERT INTO Classrooms (Id) SELECT 2"));

        var kesik = await SaltOkunurSorgu.TabloVerisiAsync(DbYolu, "JoystickLogs");
        Assert.True(kesik.Kirpildi);
        Assert.Equal(1000, kesik.Satirlar.Count);
        var tam = await SaltOkunurSorgu.CalistirAsync(DbYolu, "select Name from Classrooms");
        Assert.False(tam.Kirpildi);
        Assert.Equal("5-A", tam.Satirlar[0][0]);
    }
}
