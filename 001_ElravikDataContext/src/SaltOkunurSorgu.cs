/*
 * Lets callers inspect the local SQLite file: list the tables with their row counts, read one
 * table's column layout, dump a table, or run a query. Every method opens its own read-only
 * connection through Ac and disposes it before returning, so no state is shared between calls.
 * Table names are quoted with Tirnakla before they are placed into SQL. Table dumps and ad-hoc
 * queries both go through CalistirAsync, which accepts only statements whose first word is on the
 * allowed list and caps the result at SatirSiniri rows.
 */
using Microsoft.Data.Sqlite;

namespace Elravik.Data;

public class TabloBilgisi
{
    public string Ad { get; init; } = string.Empty;
    public long SatirSayisi { get; init; }
}

/// <summary>PRAGMA table_info satırı.</summary>
public class TabloKolonu
{
    public string Ad { get; init; } = string.Empty;
    public string Tip { get; init; } = string.Empty;
    public bool BirincilAnahtar { get; init; }
    public bool BosOlamaz { get; init; }
    public string? Varsayilan { get; init; }
}

public class SorguSonucu
{
    public IReadOnlyList<string> Kolonlar { get; init; } = [];
    public IReadOnlyList<object?[]> Satirlar { get; init; } = [];
    /// <summary>Sonuç satır sınırında kesildiyse true.</summary>
    public bool Kirpildi { get; init; }
}

/// <summary>
/// Veritabanı dosyasını salt okunur açar; yalnızca SELECT / WITH / PRAGMA / EXPLAIN çalıştırır.
/// </summary>
public static class SaltOkunurSorgu
{
    public const int SatirSiniri = 1000;
    private static readonly string[] IzinliKomutlar = ["SELECT", "WITH", "PRAGMA", "EXPLAIN"];

    /// <summary>
    /// Pooling is turned off, so the file handle is released when the connection is disposed rather
    /// than held in a pool. ReadOnly mode makes SQLite reject writes on this connection.
    /// </summary>
    private static SqliteConnection Ac(string dbPath)
    {
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();
        var conn = new SqliteConnection(cs);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Quotes an identifier by wrapping it in double quotes and doubling any quote inside it; for
    /// example, a"b becomes "a""b".
    /// </summary>
    private static string Tirnakla(string ad) => "\"" + ad.Replace("\"", "\"\"") + "\"";

    public static async Task<List<TabloBilgisi>> TablolariGetirAsync(string dbPath)
    {
        await using var conn = Ac(dbPath);
        var adlar = new List<string>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) adlar.Add(r.GetString(0));
        }

        var liste = new List<TabloBilgisi>();
        foreach (var ad in adlar)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM {Tirnakla(ad)}";
            // COUNT(*) returns a 64-bit integer; a null scalar would be read as 0.
            var sayi = (long)(await cmd.ExecuteScalarAsync() ?? 0L);
            liste.Add(new TabloBilgisi { Ad = ad, SatirSayisi = sayi });
        }
        return liste;
    }

    public static async Task<List<TabloKolonu>> KolonlariGetirAsync(string dbPath, string tablo)
    {
        await using var conn = Ac(dbPath);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info($tablo)";
        cmd.Parameters.AddWithValue("$tablo", tablo);
        await using var r = await cmd.ExecuteReaderAsync();
        var liste = new List<TabloKolonu>();
        while (await r.ReadAsync())
        {
            liste.Add(new TabloKolonu
            {
                Ad = r.GetString(0),
                Tip = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                BosOlamaz = r.GetInt64(2) != 0,
                Varsayilan = r.IsDBNull(3) ? null : r.GetValue(3)?.ToString(),
                BirincilAnahtar = r.GetInt64(4) != 0
            });
        }
        return liste;
    }

    public static Task<SorguSonucu> TabloVerisiAsync(string dbPath, string tablo)
        => CalistirAsync(dbPath, $"SELECT * FROM {Tirnakla(tablo)}");

    public static async Task<SorguSonucu> CalistirAsync(string dbPath, string sql)
    {
        var metin = sql.Trim();
        // The first word is the run of letters at the start of the trimmed text, upper-cased. For
        // example, "  select * from x" gives SELECT, while "-- note\nSELECT 1" or "(SELECT 1)"
        // give an empty word and are rejected.
        var ilkKelime = new string(metin.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        if (!IzinliKomutlar.Contains(ilkKelime))
            throw new InvalidOperationException("Salt okunur: yalnızca SELECT / WITH / PRAGMA / EXPLAIN çalıştırılabilir.");

        await using var conn = Ac(dbPath);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = metin;
        await using var r = await cmd.ExecuteReaderAsync();

        var kolonlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
        var satirlar = new List<object?[]>();
        var kirpildi = false;
        while (await r.ReadAsync())
        {
            // The check runs after a successful ReadAsync. With 1500 rows, the 1001st read sets
            // Kirpildi and stops with 1000 rows kept. With exactly 1000 rows, the loop ends
            // normally and Kirpildi stays false.
            if (satirlar.Count == SatirSiniri) { kirpildi = true; break; }
            var satir = new object?[r.FieldCount];
            // A database NULL becomes C# null instead of DBNull.Value, so callers can test cells
            // with a plain null check.
            for (var i = 0; i < r.FieldCount; i++) satir[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            satirlar.Add(satir);
        }
        return new SorguSonucu { Kolonlar = kolonlar, Satirlar = satirlar, Kirpildi = kirpildi };
    }
}
