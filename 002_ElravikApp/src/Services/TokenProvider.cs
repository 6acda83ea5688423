using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Elravik.Data.Context;

namespace Elravik.App.Services;

/// <summary>
/// Aktif token'ın süreç-içi önbelleği. <see cref="LoadFromDbAsync"/> ile ayar satırından dolar;
/// <see cref="Clear"/> ayar satırındaki token'ı da arka planda siler.
/// </summary>
public class TokenProvider : ITokenProvider
{
    /// <summary>
    /// A single shared empty record. Token and expiry always change together because the whole
    /// record is replaced.
    /// </summary>
    private static readonly TokenState Empty = new(null, null);

    private readonly IDbContextFactory<ElravikDbContext> _factory;
    private readonly ILogger<TokenProvider> _logger;

    /// <summary>
    /// Her set/clear'da artar. <see cref="Clear"/>'ın arka planda DB'den silmesi, bu arada
    /// nesil değişmişse (yeni token set edilmişse) atlanır.
    /// </summary>
    private long _generation;

    private readonly object _mutationLock = new();

    public TokenProvider(IDbContextFactory<ElravikDbContext> factory, ILogger<TokenProvider> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>
    /// Readers take no lock. The volatile field points to an immutable record, so a read never
    /// mixes a token with another token's expiry.
    /// </summary>
    private volatile TokenState _state = Empty;

    public string? GetToken() => _state.Token;
    public DateTime? GetTokenExpire() => _state.Expire;

    public void SetToken(string token, DateTime expire)
    {
        lock (_mutationLock)
        {
            _state = new TokenState(token, expire);
            _generation++;
        }
    }

    public void Clear()
    {
        long beklenenNesil;
        lock (_mutationLock)
        {
            _state = Empty;
            // This captures the counter after the clear. The background delete only proceeds if
            // nothing has bumped it since.
            beklenenNesil = ++_generation;
        }
        // DB satırındaki token da arka planda (fire-and-forget) silinir.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var ctx = await _factory.CreateDbContextAsync();
                var setting = await ctx.Settings.FirstOrDefaultAsync();
                // With no settings row there is nothing to delete.
                if (setting is null) return;

                // Bu arada yeni token set edildiyse silme atlanır.
                lock (_mutationLock)
                {
                    // The comparison runs under the same lock that Set and Load use when they
                    // increment the counter.
                    if (_generation != beklenenNesil)
                    {
                        _logger.LogInformation("Token silme atlandı — bu arada yeni token yazılmış (nesil {Beklenen} → {Guncel})", beklenenNesil, _generation);
                        return;
                    }
                }

                setting.Token = null;
                await ctx.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Token veritabanından silinemedi");
            }
        });
    }

    /// <summary>
    /// Ayar satırında token varsa önbelleğe yükler.
    /// </summary>
    public async Task LoadFromDbAsync(CancellationToken ct = default)
    {
        await using var ctx = await _factory.CreateDbContextAsync(ct);
        var setting = await ctx.Settings.FirstOrDefaultAsync(ct);
        // A null or empty stored token leaves the cache and the counter untouched.
        if (setting is not null && !string.IsNullOrEmpty(setting.Token))
        {
            lock (_mutationLock)
            {
                _state = new TokenState(setting.Token, setting.TokenExpire);
                // A load also counts as a new generation, so a pending delete from an earlier
                // Clear skips itself.
                _generation = _generation + 1;
            }
        }
    }

    private sealed record TokenState(string? Token, DateTime? Expire);
}
