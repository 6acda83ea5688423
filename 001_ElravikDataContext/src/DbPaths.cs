/*
 * Builds every local file path under one per-user folder, LocalApplicationData/Elravik. Each call
 * creates the folder, and the logs subfolder, if it is missing, so callers can write to the
 * returned path immediately.
 */
namespace Elravik.Data;

/// <summary>Kullanıcıya özel veri klasörü ve içindeki dosyaların yolları.</summary>
public static class DbPaths
{
    public static string GetAppDataDirectory()
    {
        var klasor = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Elravik");
        Directory.CreateDirectory(klasor);
        return klasor;
    }

    public static string GetLogDirectory()
    {
        var klasor = Path.Combine(GetAppDataDirectory(), "logs");
        Directory.CreateDirectory(klasor);
        return klasor;
    }

    public static string GetDatabasePath() => Path.Combine(GetAppDataDirectory(), "elravik.db");

    /// <summary>
    /// A SQLite connection string that names only the file, e.g. Data
    /// Source=&lt;folder&gt;/elravik.db.
    /// </summary>
    public static string BuildConnectionString() => $"Data Source={GetDatabasePath()}";

    public static string GetTestsCachePath() => Path.Combine(GetAppDataDirectory(), "tests-cache.json");
}
