using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Elravik.Data.Context;

/// <summary>
/// Her bağlantı açılışında WAL kipini ve zaman aşımını (busy_timeout) uygular.
/// Bu pragma'lar bağlantı başına olduğundan DbConnectionInterceptor üzerinden tüm bağlantılara bindirilir.
/// </summary>
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    private readonly int _busyTimeoutMs;

    /// <summary>
    /// With the default of 3000, SQLite waits up to three seconds on a locked database before
    /// reporting it busy.
    /// </summary>
    public SqlitePragmaInterceptor(int busyTimeoutMs = 3000)
    {
        _busyTimeoutMs = busyTimeoutMs;
    }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        Uygula(connection);
        base.ConnectionOpened(connection, eventData);
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        await UygulaAsync(connection, cancellationToken).ConfigureAwait(false);
        await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
    }

    private void Uygula(DbConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Sql;
        cmd.ExecuteNonQuery();
    }

    private async Task UygulaAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilt on each read, so with the default value it yields busy_timeout=3000.
    /// </summary>
    private string Sql => $"PRAGMA journal_mode=WAL; PRAGMA busy_timeout={_busyTimeoutMs};";
}
