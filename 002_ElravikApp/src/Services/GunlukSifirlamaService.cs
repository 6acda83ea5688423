using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.Data.Context;

namespace Elravik.App.Services;

/// <summary>
/// Gün sonu temizliği: bugüne ait olmayan kumanda atamaları ve "gelmedi" işaretleri düşer,
/// oturumdaki sınıf atama listesi temizlenir ve eski kumanda logları silinir.
/// </summary>
public class GunlukSifirlamaService
{
    /// <summary>
    /// Kumanda/joystick logları bu kadar gün tutulur; daha eskiler silinir.
    /// </summary>
    private const int JoystickLogSaklamaGunu = 30;

    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly AppSession _session;
    private readonly ILogger<GunlukSifirlamaService> _logger;

    public GunlukSifirlamaService(IDbContextFactory<ElravikDbContext> factory, AppSession session, ILogger<GunlukSifirlamaService> logger)
    {
        _factory = factory;
        _session = session;
        _logger = logger;
    }

    /// <returns>(düşürülen kumanda ataması sayısı, kalkan gelmedi işareti sayısı)</returns>
    public async Task<(int KumandaAtamasi, int Gelmedi)> EskiGunuTemizleAsync(CancellationToken ct = default)
    {
        var today = DateTime.Today;
        // The window is half-open, from today 00:00 up to but not including tomorrow 00:00. A
        // value stamped today 23:59 is kept, while one stamped tomorrow 00:00 counts as not today
        // and drops.
        var yarin = today.AddDays(1);
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync(ct);

            // Bugüne ait olmayan (geçmiş, ileri tarihli veya tarihsiz) işaretler düşer.
            // Tek UPDATE (ExecuteUpdateAsync).
            var atama = await ctx.Students
                .Where(s => s.JoystickSerialNumber != null && (s.JoystickAssignedDate == null || s.JoystickAssignedDate < today || s.JoystickAssignedDate >= yarin))
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.JoystickSerialNumber, (string?)null).SetProperty(s => s.JoystickAssignedDate, (DateTime?)null), ct);

            // This is a separate UPDATE. If it fails after the first one has committed, the
            // assignments stay cleared but the method still returns (0, 0).
            var gelmedi = await ctx.Students
                .Where(s => s.AbsentDate != null && (s.AbsentDate < today || s.AbsentDate >= yarin))
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.AbsentDate, (DateTime?)null), ct);

            // The session list is cleared only when the database actually changed. A run that
            // touches no rows leaves the in-memory assignments as they are.
            if (atama > 0 || gelmedi > 0)
            {
                _session.ClassroomAssignedBags.Clear();
                _logger.LogInformation("Gün sonu sıfırlama: {Atama} kumanda ataması düştü, {Gelmedi} 'gelmedi' işareti kalktı", atama, gelmedi);
            }

            // Tarihli JoystickLog satırları süresiz birikmesin diye eskileri silinir.
            await EskiLoglariTemizleAsync(ctx, today, ct);
            return (atama, gelmedi);
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, ends up here. A (0, 0) result therefore
            // cannot tell a failure apart from having nothing to clear.
            _logger.LogWarning(ex, "Gün sonu sıfırlama yapılamadı");
            return (0, 0);
        }
    }

    private async Task EskiLoglariTemizleAsync(ElravikDbContext ctx, DateTime today, CancellationToken ct)
    {
        try
        {
            // The cutoff is midnight, 30 days back. If today is the 31st, a press at 00:00 on the
            // 1st is kept and anything earlier is deleted.
            var logSiniri = today.AddDays(-JoystickLogSaklamaGunu);
            var silinen = await ctx.JoystickLogs
                .Where(l => l.PressDate < logSiniri)
                .ExecuteDeleteAsync(ct);
            if (silinen > 0)
                _logger.LogInformation("{Count} eski kumanda log kaydı silindi ({Gun} günden eski)", silinen, JoystickLogSaklamaGunu);
        }
        catch (Exception ex)
        {
            // Failures are caught here so that a failed log delete does not turn the counts
            // already committed into (0, 0).
            _logger.LogWarning(ex, "Eski kumanda logları temizlenemedi");
        }
    }
}
