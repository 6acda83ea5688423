using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Elravik.Data.Context;

/// <summary>
/// Veritabanının dosya varlığına göre açılışta <b>otomatik</b> başlatılması.
///
/// EnsureCreated' in aksine şemayı "toptan" kurmaz; EF Core Migrations / SQLite:
///   * db yoksa  -> <c>MigrateAsync</c> tüm migration'ları uygular + history kaydı.
///   * db varsa + eski `Settings` tablosu var ama ilk migration history'de kayıtlı değil ->
///     ilk migration taban çizgisi olarak işlenir; şeması zaten bulunan migration'lar da
///     history'e eklenir.
///   * ardından yalnız bekleyen migration'lar uygulanır ve şema doğrulanıp onarılır.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// This name must match the table EF Core reads history from. Both insert statements below
    /// spell it out literally.
    /// </summary>
    private const string HistoryTable = "__EFMigrationsHistory";
    /// <summary>
    /// The presence of this table marks a database built by the old schema before migrations were
    /// tracked.
    /// </summary>
    private const string LegacyProbeTable = "Settings"; // eski şemada bulunan tablo

    /// <summary>
    /// Şemayı verilen bağlam üzerinde hazırlar/uygular.
    /// Sonuçta UI veya CLI'nın anlayabileceği bir <see cref="DatabaseInitReport"/> döner.
    /// </summary>
    public static async Task<DatabaseInitReport> InitializeAsync(
        ElravikDbContext ctx, CancellationToken ct = default)
    {
        string dataSource = ctx.Database.GetDbConnection().DataSource;
        // An empty DataSource, such as a purely in-memory connection, counts as "no file", so such
        // a database is always reported as Created. A relative path is resolved against the
        // current directory.
        bool dbFileExisted = !string.IsNullOrEmpty(dataSource) && File.Exists(dataSource);

        bool baselined = false;
        List<string> baselineNotlari = new();

        if (dbFileExisted)
        {
            // A baseline is needed only when the old Settings table exists but the first migration
            // is not yet recorded in history. A fresh or already tracked database skips this
            // block.
            bool baselineGerekli = await TableExistsAsync(ctx, LegacyProbeTable, ct);
            if (baselineGerekli)
            {
                baselineGerekli = !await InitialMigrationRecordedAsync(ctx, ct);
            }

            if (baselineGerekli)
            {
                // Eski şemayla kurulmuş db: Initial migration zaten aynı şemayı
                // içerdiği için history'e "zaten uygulandı" olarak işliyoruz.
                await BaselineAsync(ctx, ct);
                baselined = true;

                // Şeması zaten karşılanan sonraki migration'ları da history'e ekle.
                var atlananlar = await SkipSatisfiedMigrationsAsync(ctx, ct);
                if (atlananlar.Count > 0)
                {
                    baselineNotlari.AddRange(atlananlar.Select(m => $"zaten uygulanmış: {m}"));
                }
            }
        }

        // This list is read after the baseline and skip steps, so migrations just written to
        // history are not in it and are not run again.
        List<string> pending = (await ctx.Database.GetPendingMigrationsAsync(ct)).ToList();
        if (pending.Count > 0)
        {
            await ctx.Database.MigrateAsync(ct);
        }

        // Bayat şemaya karşı güvenlik: eksik sütunları gerçek tip + NOT NULL DEFAULT ile,
        // eksik indeksleri de modele göre onarır.
        var onarilanlar = await VerifyAndRepairSchemaAsync(ctx, ct);

        // The checks run in priority order. A new file is always Created, even though migrations
        // ran on it. Baselined wins over Migrated even if pending migrations ran afterwards.
        var sonuc = !dbFileExisted ? DatabaseInitResult.Created
                  : baselined      ? DatabaseInitResult.Baselined
                  : pending.Count > 0 ? DatabaseInitResult.Migrated
                  : DatabaseInitResult.UpToDate;

        return new DatabaseInitReport(
            sonuc,
            pending,
            [.. baselineNotlari, .. onarilanlar]);
    }

    /// <summary>
    /// History tablosunda kayıtlı olmayan ama şeması zaten mevcut olan migration'ları bulur ve
    /// history'e ekler — böylece hiçbir migration ikinci kez çalışmaz.
    /// </summary>
    private static async Task<List<string>> SkipSatisfiedMigrationsAsync(
        ElravikDbContext ctx, CancellationToken ct)
    {
        List<string> atlananlar = new();

        IMigrationsAssembly assembly = ctx.GetService<IMigrationsAssembly>();
        string? provider = ctx.Database.ProviderName;
        if (provider is null) return atlananlar;

        // Ids are compared ordinally, the same comparison used to order the migrations below.
        HashSet<string> uygulananlar = (await ctx.Database.GetAppliedMigrationsAsync(ct)).ToHashSet(StringComparer.Ordinal);

        DbConnection conn = ctx.Database.GetDbConnection();
        // The connection is closed at the end only if this method opened it. A caller's open
        // connection is left open.
        bool shouldClose = conn.State != ConnectionState.Open;
        if (shouldClose) await conn.OpenAsync(ct);

        try
        {
            // Migrations are walked in ordinal id order. With timestamp-prefixed ids this is also
            // the order they were created.
            foreach (KeyValuePair<string, TypeInfo> giris in assembly.Migrations.OrderBy(m => m.Key, StringComparer.Ordinal))
            {
                if (uygulananlar.Contains(giris.Key)) continue;

                Migration instance = assembly.CreateMigration(giris.Value, provider);
                // A migration counts as satisfied only when it consists solely of add-column,
                // create-index and create-table operations. Any other operation keeps it pending.
                if (await AtlanmaliMiAsync(conn, instance.UpOperations, ct))
                {
                    // A migration met only in part gets its missing objects first: each operation
                    // is probed on its own, and those whose object is missing are run.
                    List<MigrationOperation> eksikler = new();
                    foreach (MigrationOperation op in instance.UpOperations)
                    {
                        if (!await AtlanmaliMiAsync(conn, [op], ct)) eksikler.Add(op);
                    }
                    if (eksikler.Count > 0)
                    {
                        await ctx.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(
                            ctx.GetService<IMigrationsSqlGenerator>().Generate(eksikler),
                            ctx.GetService<IRelationalConnection>(), ct);
                    }
                    await HistoryKaydiEkleAsync(ctx, giris.Key, ct);
                    atlananlar.Add(giris.Key);
                }
            }
        }
        finally
        {
            if (shouldClose) await conn.CloseAsync();
        }

        return atlananlar;
    }

    /// <summary>
    /// Migration yalnız sütun/indeks/tablo ekleyen işlemlerden oluşuyorsa ve bunlardan
    /// en az biri veritabanında zaten varsa atlanır; eksik kalanları çağıran oluşturur.
    /// </summary>
    private static async Task<bool> AtlanmaliMiAsync(
        DbConnection conn,
        IReadOnlyList<MigrationOperation> ops,
        CancellationToken ct)
    {
        // A migration with no operations is never written to history here. It stays pending for
        // MigrateAsync.
        if (ops.Count == 0) return false;

        bool enAzBiriMevcut = false;

        foreach (MigrationOperation op in ops)
        {
            bool mevcut;
            switch (op)
            {
                case AddColumnOperation a:
                    mevcut = await SutunVarAsync(conn, a.Table, a.Name, ct);
                    break;
                case CreateIndexOperation i:
                    mevcut = await NesneVarAsync(conn, "index", i.Name, ct);
                    break;
                case CreateTableOperation t:
                    mevcut = await NesneVarAsync(conn, "table", t.Name, ct);
                    break;
                // Any other operation kind cannot be checked against the schema, so the whole
                // migration is treated as not satisfied at once.
                default:
                    return false;
            }

            // One existing object is enough to mark the migration as satisfied; the caller then
            // creates the rest of its objects.
            if (mevcut) enAzBiriMevcut = true;
        }

        return enAzBiriMevcut;
    }

    private static async Task<bool> SutunVarAsync(
        DbConnection conn, string tablo, string sutun, CancellationToken ct)
    {
        if (!GuvenliAd.IsMatch(tablo)) return false;

        HashSet<string> mevcut = await SutunlariOkuAsync(conn, tablo, ct);
        return mevcut.Contains(sutun);
    }

    private static async Task<bool> NesneVarAsync(
        DbConnection conn, string tur, string ad, CancellationToken ct)
    {
        // The caller must already have opened the connection; this helper does not open it.
        await using DbCommand cmd = conn.CreateCommand();

        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type=$tur AND name=$ad";
        DbParameter p1 = cmd.CreateParameter(); p1.ParameterName = "$tur"; p1.Value = tur; cmd.Parameters.Add(p1);
        DbParameter p2 = cmd.CreateParameter(); p2.ParameterName = "$ad";  p2.Value = ad;  cmd.Parameters.Add(p2);

        object? sonuc = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) comes back as a long from SQLite, so Convert.ToInt64 turns it into a number
        // that can be compared.
        return sonuc is not null && Convert.ToInt64(sonuc) > 0;
    }

    private static Task HistoryKaydiEkleAsync(
        ElravikDbContext ctx, string migrationId, CancellationToken ct)
    {
        // The EF Core assembly version is written as ProductVersion. The literal is used only when
        // that version cannot be read.
        string productVersion = typeof(DbContext).Assembly.GetName().Version?.ToString() ?? "10.0.0";
        // INSERT OR IGNORE makes a second insert of the same MigrationId a no-op, because
        // MigrationId is the primary key.
        return ctx.Database.ExecuteSqlRawAsync(
            "INSERT OR IGNORE INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES ({0}, {1});",
            [migrationId, productVersion],
            ct);
    }

    /// <summary>
    /// Eski şemalı veritabanı için "zaten var" taban çizgisini ayarlar: history tablosunu
    /// oluşturur ve en eski migration'ı uygulanmış olarak işler.
    /// idempotent — zaten varsa dokunulmaz.
    /// </summary>
    private static async Task BaselineAsync(ElravikDbContext ctx, CancellationToken ct)
    {
        IEnumerable<string> all = ctx.Database.GetMigrations();
        string? initialMigration = all.FirstOrDefault();
        // With no migrations compiled in, there is nothing to mark and the database is left
        // unchanged.
        if (string.IsNullOrEmpty(initialMigration)) return; // hiç migration yoksa bir şey yapamayız

        string productVersion = typeof(DbContext).Assembly.GetName().Version?.ToString() ?? "10.0.0";

        // The history table and the first row are created together in one transaction, so a
        // failure leaves neither behind.
        await using IDbContextTransaction tx = await ctx.Database.BeginTransactionAsync(ct);

        await ctx.Database.ExecuteSqlRawAsync(
            $"CREATE TABLE IF NOT EXISTS \"{HistoryTable}\" (\r\n    \"MigrationId\" TEXT NOT NULL CONSTRAINT \"PK___EFMigrationsHistory\" PRIMARY KEY,\r\n    \"ProductVersion\" TEXT NOT NULL\r\n);",
            ct);

        await ctx.Database.ExecuteSqlRawAsync(
            "INSERT OR IGNORE INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES ({0}, {1});",
            [initialMigration, productVersion],
            ct);

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// İlk migration history tablosunda kayıtlı mı?
    /// </summary>
    private static async Task<bool> InitialMigrationRecordedAsync(
        ElravikDbContext ctx, CancellationToken ct)
    {
        // A missing history table means no migration can have been recorded.
        if (!await TableExistsAsync(ctx, HistoryTable, ct)) return false;

        string? initialMigration = ctx.Database.GetMigrations().FirstOrDefault();
        // With no migrations at all there is nothing to record, so the answer is "recorded" and no
        // baseline runs.
        if (string.IsNullOrEmpty(initialMigration)) return true;

        DbConnection conn = ctx.Database.GetDbConnection();
        bool shouldClose = conn.State != ConnectionState.Open;
        if (shouldClose) await conn.OpenAsync(ct);

        try
        {
            await using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{HistoryTable}\" WHERE \"MigrationId\" = $id";
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "$id";
            p.Value = initialMigration;
            cmd.Parameters.Add(p);

            object? sonuc = await cmd.ExecuteScalarAsync(ct);
            return sonuc is not null && Convert.ToInt64(sonuc) > 0;
        }
        finally
        {
            if (shouldClose) await conn.CloseAsync();
        }
    }

    /// <summary>
    /// Veritabanı şemasını EF modeliyle karşılaştırır ve eksik sütunları/indeksleri otomatik ekler.
    ///
    /// Bu, DatabaseInitializer.InitializeAsync içinden <i>otomatik</i> çağrılır.
    /// Her eksik sütun için modeldeki gerçek tip + <c>NOT NULL DEFAULT</c> ile <c>ALTER TABLE</c>
    /// çalıştırılır — bayat şemaya (örn. Musteri.Telefon NOT NULL iken) kaydetmenin döngüye girmesini
    /// önler.
    /// </summary>
    /// <returns>Otomatik eklenen sütun ve indeks isimleri.</returns>
    /// <exception cref="DatabaseSchemaException">Bir tablo ya da birincil anahtar sütunu eksikse.</exception>
    private static async Task<IReadOnlyList<string>> VerifyAndRepairSchemaAsync(
        ElravikDbContext ctx, CancellationToken ct)
    {
        List<string> onarilanlar = new();

        DbConnection baglanti = ctx.Database.GetDbConnection();
        bool baglantiAcildi = baglanti.State != ConnectionState.Open;
        if (baglantiAcildi) await baglanti.OpenAsync(ct);

        try
        {
            foreach (IEntityType varlik in ctx.Model.GetEntityTypes())
            {
                StoreObjectIdentifier? nesne = StoreObjectIdentifier.Create(
                    varlik, StoreObjectType.Table);

                // Entity types without a table mapping, such as views or owned types sharing a
                // table, have no table to check and are skipped.
                if (nesne is null) continue;

                string tablo = nesne.Value.Name;
                if (!GuvenliAd.IsMatch(tablo)) continue;

                HashSet<string> mevcutSutunlar = await SutunlariOkuAsync(baglanti, tablo, ct);

                if (mevcutSutunlar.Count == 0)
                {
                    throw new DatabaseSchemaException(
                        $"Veritabanı şeması bozuk: '{tablo}' tablosu bulunamadı. Veritabanı yenilenmeli.");
                }

                // Eksik sütunları tespit et; modeldeki gerçek tiple
                // NOT NULL DEFAULT kullanarak ALTER TABLE yap.
                foreach (IProperty ozellik in varlik.GetProperties())
                {
                    string? sutun = ozellik.GetColumnName(nesne.Value);

                    // The existing-column set ignores case, so "telefon" matches a model column
                    // named "Telefon", just as SQLite identifiers do.
                    if (string.IsNullOrEmpty(sutun) || mevcutSutunlar.Contains(sutun)) continue;
                    if (!GuvenliAd.IsMatch(sutun)) continue;

                    // SQLite's ADD COLUMN cannot add a primary key column, so a missing key cannot
                    // be repaired in place.
                    if (ozellik.IsPrimaryKey())
                    {
                        throw new DatabaseSchemaException(
                            $"Veritabanı şeması bozuk: '{tablo}' tablosunda birincil anahtar " +
                            $"sütunu '{sutun}' yok. Veritabanı yenilenmeli.");
                    }

                    string sqliteTipi = ozellik.GetColumnType(nesne.Value) ?? "";

                    // A property with no column type in the model falls back to TEXT.
                    if (string.IsNullOrEmpty(sqliteTipi)) sqliteTipi = "TEXT";

                    bool nullable = ozellik.IsColumnNullable(nesne.Value);

                    // SQLite rejects ADD COLUMN ... NOT NULL unless a non-null default is given.
                    // That default also fills the column on rows that already exist.
                    string sutunTanimi = nullable
                        ? $"\"{sutun}\" {sqliteTipi} NULL"
                        : $"\"{sutun}\" {sqliteTipi} NOT NULL DEFAULT {VarsayilanLiteral(ozellik.ClrType)}";

                    await using DbCommand komut = baglanti.CreateCommand();
                    komut.CommandText = $"ALTER TABLE \"{tablo}\" ADD COLUMN {sutunTanimi};";

                    await komut.ExecuteNonQueryAsync(ct);
                    onarilanlar.Add($"{tablo}.{sutun}");
                }

                // Eksik indeksleri oluştur
                foreach (IIndex indeks in varlik.GetIndexes())
                {
                    string? indeksAdi = indeks.GetDatabaseName(nesne.Value);

                    if (string.IsNullOrEmpty(indeksAdi) || !GuvenliAd.IsMatch(indeksAdi)) continue;
                    // An index that already exists under the same name is skipped, whatever its
                    // columns are.
                    if (await NesneVarAsync(baglanti, "index", indeksAdi, ct)) continue;

                    List<string> indeksSutunlari = indeks.Properties.Select(
                        p => p.GetColumnName(nesne.Value) ?? "")
                        .ToList();

                    // If any column of the index has no name or an unsafe name, the whole index is
                    // skipped rather than created with fewer columns.
                    if (indeksSutunlari.Any(c => string.IsNullOrEmpty(c) || !GuvenliAd.IsMatch(c)))
                        continue;

                    // The index is created as UNIQUE only if the model marks it unique. Creation
                    // then fails if existing rows hold duplicate values.
                    string benzersiz = indeks.IsUnique ? "UNIQUE " : "";
                    string sutunlar = string.Join(", ", indeksSutunlari.Select(c => $"\"{c}\""));

                    await using DbCommand komut = baglanti.CreateCommand();
                    komut.CommandText =
                        $"CREATE {benzersiz}INDEX IF NOT EXISTS \"{indeksAdi}\" ON \"{tablo}\" ({sutunlar});";

                    await komut.ExecuteNonQueryAsync(ct);
                    onarilanlar.Add($"indeks {indeksAdi}");
                }
            }
        }
        finally
        {
            if (baglantiAcildi) await baglanti.CloseAsync();
        }

        return onarilanlar;
    }

    // Yardımcılar

    private static async Task<HashSet<string>> SutunlariOkuAsync(
        DbConnection baglanti, string tablo, CancellationToken ct)
    {
        // Column names are gathered ignoring case, to match SQLite's own identifier comparison.
        HashSet<string> sonuc = new(StringComparer.OrdinalIgnoreCase);

        await using DbCommand komut = baglanti.CreateCommand();
        // The table name is quoted with double quotes here. Every caller checks it against
        // GuvenliAd first.
        komut.CommandText = $"PRAGMA table_info(\"{tablo}\");";

        await using DbDataReader okuyucu = await komut.ExecuteReaderAsync(ct);
        while (await okuyucu.ReadAsync(ct))
        {
            sonuc.Add(okuyucu.GetString(okuyucu.GetOrdinal("name")));
        }

        return sonuc;
    }

    /// <summary>
    /// Kaynağın (zahmetsiz) CLR tipinin SQLite default literal karşılığı.
    /// NOT NULL DEFAULT ile ALTER TABLE yaparken kullanılır.
    /// </summary>
    private static string VarsayilanLiteral(Type clrType)
    {
        // Nullable wrappers are removed first. For example, int? becomes int, which gets "0".
        Type cekirdek = Nullable.GetUnderlyingType(clrType) ?? clrType;

        if (cekirdek == typeof(string)) return "''";
        if (cekirdek == typeof(DateTime) || cekirdek == typeof(DateTimeOffset))
            return "'0001-01-01 00:00:00'";
        if (cekirdek == typeof(Guid)) return "'00000000-0000-0000-0000-000000000000'";
        if (cekirdek == typeof(byte[])) return "x''";

        // This covers numbers, bool (false is stored as 0) and enums, where 0 is the underlying
        // value of the first member by default.
        return "0"; // sayısal ve boolean/enum varsayılanı
    }

    /// <summary>
    /// ADO.NET SQL enjeksiyonu önlemek için ad <c>[A-Za-z_][A-Za-z0-9_]*</c> olarak kontrol edilir.
    /// Model zaten kendi içinde C# tanımlayıcı adları kullanıyor olduğundan bu sadece
    /// savunma derinliği için.
    /// </summary>
    private static readonly Regex GuvenliAd =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    private static async Task<bool> TableExistsAsync(
        ElravikDbContext ctx, string tableName, CancellationToken ct)
    {
        DbConnection conn = ctx.Database.GetDbConnection();
        // The connection is closed again only when this method opened it, so a caller can keep one
        // connection open across several checks.
        bool shouldClose = conn.State != ConnectionState.Open;
        if (shouldClose) await conn.OpenAsync(ct);

        try
        {
            await using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
            var p = cmd.CreateParameter();
            p.ParameterName = "$name";
            p.Value = tableName;
            cmd.Parameters.Add(p);

            object? result = await cmd.ExecuteScalarAsync(ct);
            return result is not null && Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (shouldClose) await conn.CloseAsync();
        }
    }
}
