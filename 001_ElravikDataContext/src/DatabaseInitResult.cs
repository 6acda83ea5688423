namespace Elravik.Data.Context;

/// <summary>
/// Reports which start-up path ran; Baselined means existing data was kept and no schema statements
/// were executed.
/// </summary>
public enum DatabaseInitResult
{
    /// <summary>Veritabanı ilk kez oluşturuldu ve şema migration'dan uygulandı.</summary>
    Created,
    /// <summary>Doldurulmuş ama migration geçmişi olmayan (pre-ef) bir db, mevcut şemada
    /// "__EFMigrationsHistory" işaretlenerek devralındı. Veri korunur; DDL çalıştırılmadı.</summary>
    Baselined,
    /// <summary>Bekleyen migration ler uygulandı.</summary>
    Migrated,
    /// <summary>Şema zaten günceldi; hiçbir değişiklik yapılmadı.</summary>
    UpToDate
}
