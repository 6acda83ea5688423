/*
 * Each test builds its own SQLite file in a new temporary folder and runs DatabaseInitializer or
 * SaltOkunurSorgu against it. The tests check how an old schema without migration history is
 * adopted and repaired, and how read-only queries refuse writes and cap the number of rows. Raw
 * SQL goes through Calistir on an unpooled connection. Pools are cleared before a new context
 * opens, so each step sees the file as the previous step left it.
 */
using Elravik.Data;
using Elravik.Data.Context;
using Elravik.Data.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Elravik.Tests;

public class DataTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a separate folder and
    /// database file.
    /// </summary>
    private readonly string _klasor = Directory.CreateTempSubdirectory("elravik-data-").FullName;
    private string DbYolu => Path.Combine(_klasor, "elravik.db");

    private ElravikDbContext Baglam() => new(new DbContextOptionsBuilder<ElravikDbContext>()
        .UseSqlite($"Data Source={DbYolu}").Options);

    private void Calistir(string sql)
    {
        // With pooling off, disposing the connection closes the file, so the schema change is
        // finished before the initializer opens the database.
        using var conn = new SqliteConnection($"Data Source={DbYolu};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Pooled connections from the EF contexts are released first so the folder delete can
        // reach the file. A failed delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_klasor, true); } catch { }
    }

    [Fact]
    public async Task GecmissizEskiVeritabaniDevralinirVeEksikKolonOnarilir()
    {
        // Migration geçmişi olmayan eski şema: EnsureCreated ile kurulup bir kolonu düşürülmüş.
        await using (var ctx = Baglam()) await ctx.Database.EnsureCreatedAsync();
        // A row is inserted before AbsentDate is dropped, so the repair must add the column back
        // without losing existing data.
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

    /// <summary>
    /// An empty first migration. With the test assembly set as the migrations assembly, this and
    /// NotlarGocu are the migrations EF finds, ordered by the numeric prefix of their ids.
    /// </summary>
    [DbContext(typeof(ElravikDbContext)), Migration("00000000000001_Ilk")]
    private class IlkGoc : Migration
    {
        protected override void Up(MigrationBuilder m) { }
    }

    /// <summary>A later migration: a column on Students, and a table with its index.</summary>
    [DbContext(typeof(ElravikDbContext)), Migration("00000000000002_Notlar")]
    private class NotlarGocu : Migration
    {
        protected override void Up(MigrationBuilder m)
        {
            m.AddColumn<string>("Aciklama", "Students", nullable: true);
            m.CreateTable("Notlar", t => new { Id = t.Column<int>(nullable: false), Metin = t.Column<string>(nullable: true) },
                constraints: t => t.PrimaryKey("PK_Notlar", x => x.Id));
            m.CreateIndex("IX_Notlar_Metin", "Notlar", "Metin");
        }
    }

    [Fact]
    public async Task EskiVeritabaniSonrakiGocunBirKisminiTasiyorsaEksikleriKurulur()
    {
        // The old schema already has the later migration's column, but not its table.
        await using (var ctx = Baglam()) await ctx.Database.EnsureCreatedAsync();
        Calistir("ALTER TABLE Students ADD COLUMN Aciklama TEXT NULL;");
        SqliteConnection.ClearAllPools();

        // MigrationsAssembly points at this test assembly, so the initializer works with IlkGoc
        // and NotlarGocu instead of the program's own migrations.
        await using var ctx2 = new ElravikDbContext(new DbContextOptionsBuilder<ElravikDbContext>()
            .UseSqlite($"Data Source={DbYolu}", o => o.MigrationsAssembly(typeof(DataTests).Assembly.GetName().Name)).Options);
        var rapor = await DatabaseInitializer.InitializeAsync(ctx2);

        Assert.Equal(DatabaseInitResult.Baselined, rapor.Result);
        // The later migration is recorded as already applied, since its Students column already
        // exists.
        Assert.Contains("zaten uygulanmış: 00000000000002_Notlar", rapor.SchemaNotes);
        // sqlite_master has one row per table and per index, so a count of 2 means the missing
        // table and its index were both created. EF needs the scalar column to be named Value.
        Assert.Equal(2, await ctx2.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE name IN ('Notlar', 'IX_Notlar_Metin')").SingleAsync());
    }

    [Fact]
    public async Task SaltOkunurSorguGizliYazmayiReddederSiniriKeser()
    {
        await using (var ctx = Baglam())
        {
            await DatabaseInitializer.InitializeAsync(ctx);
            ctx.Classrooms.Add(new Classroom { Id = 1, Name = "5-A" });
            // 1001 rows is one more than the 1000-row cap, enough to trigger truncation.
            ctx.JoystickLogs.AddRange(Enumerable.Range(0, 1001).Select(_ => new JoystickLog { PressDate = DateTime.Now }));
            await ctx.SaveChangesAsync();
        }
        SqliteConnection.ClearAllPools();

        // Salt okunur bağlantı, izinli bir komutla gelen yazmayı da reddeder.
        await Assert.ThrowsAsync<SqliteException>(() => SaltOkunurSorgu.CalistirAsync(DbYolu, "WITH x AS (SELECT 1) INSERT INTO Classrooms (Id) SELECT 2"));

        var kesik = await SaltOkunurSorgu.TabloVerisiAsync(DbYolu, "JoystickLogs");
        Assert.True(kesik.Kirpildi);
        Assert.Equal(1000, kesik.Satirlar.Count);
        // A one-row result stays under the cap, so Kirpildi is false and the first cell of the
        // first row holds the classroom name.
        var tam = await SaltOkunurSorgu.CalistirAsync(DbYolu, "select Name from Classrooms");
        Assert.False(tam.Kirpildi);
        Assert.Equal("5-A", tam.Satirlar[0][0]);
    }
}
