/*
 * Records operator actions as rows in the audit_log table and reads back the most recent ones.
 * Each call opens its own connection from the shared factory, runs one parameterized command and
 * disposes both when it returns. Timestamps are taken at write time in UTC and stored as text, and
 * newest-first order on read comes from the row id rather than that text.
 */
using Microsoft.Data.Sqlite;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Storage;

/// <summary>Append-only operator action trail, stored in the same SQLite database.</summary>
public sealed class SqliteAuditLog : IAuditLog
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteAuditLog(SqliteConnectionFactory factory) { _factory = factory; }

    public async Task WriteAsync(string userLogin, string action, string details, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO audit_log (ts, user_login, action, details) VALUES ($t,$u,$a,$d)";
        // The round-trip "o" format keeps the offset and sub-second digits, so
        // DateTimeOffset.Parse in RecentAsync restores the same instant.
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$u", userLogin);
        cmd.Parameters.AddWithValue("$a", action);
        cmd.Parameters.AddWithValue("$d", details);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<AuditEntry>> RecentAsync(int take = 200, CancellationToken ct = default)
    {
        var list = new List<AuditEntry>();
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // Ordering by id descending and then applying LIMIT returns the highest ids first; with
        // take = 200 and 500 rows, the 200 largest ids come back, newest first.
        cmd.CommandText = "SELECT id, ts, user_login, action, details FROM audit_log ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", take);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(new AuditEntry
            {
                Id = reader.GetInt64(0),
                TimestampUtc = DateTimeOffset.Parse(reader.GetString(1)),
                UserLogin = reader.GetString(2),
                Action = reader.GetString(3),
                Details = reader.GetString(4),
            });
        return list;
    }
}
