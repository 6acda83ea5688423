using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Elravik.Data.Context;

/// <summary>
/// EF Core araçları (migration üretimi, code-first) için zaman-tasarım fabrikası.
/// Geçici klasörde bir SQLite dosyası üzerinde ElravikDbContext(DbContextOptions) kurucusunu kullanır.
/// </summary>
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<ElravikDbContext>
{
    /// <summary>
    /// EF Core tooling calls this at design time; args are not read, so tool-supplied arguments
    /// have no effect on the path.
    /// </summary>
    public ElravikDbContext CreateDbContext(string[] args)
    {
        var databasePath = Path.Combine(
            Path.GetTempPath(),
            "elravik_designtime.db");

        // Only the provider matters for migration generation; the temp-folder file keeps the
        // tooling away from any real database.
        var builder = new DbContextOptionsBuilder<ElravikDbContext>()
            .UseSqlite($"Data Source={databasePath}");

        return new ElravikDbContext(builder.Options);
    }
}
