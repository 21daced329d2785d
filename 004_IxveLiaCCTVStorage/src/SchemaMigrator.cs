/*
 * Brings the SQLite schema up to date on one connection and can run on every start. Each step is
 * guarded by IF NOT EXISTS, a column check or a NOT EXISTS condition. If a users table exists
 * without the profile column, the whole database is first copied into a backups folder beside the
 * database file. Then it creates any missing tables, adds the profile column and marks one
 * Administrator as protected inside profile. Finally it adds the e-mail and reset columns.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace IxveLia.CCTV.Storage;

public static class SchemaMigrator
{
    public static void Ensure(SqliteConnectionFactory factory)
    {
        using var conn = factory.Open();
        using var preCount = conn.CreateCommand();
        preCount.CommandText = "SELECT COUNT(*) FROM pragma_table_info('users')";
        var hadUsersTable = Convert.ToInt32(preCount.ExecuteScalar()) > 0;
        preCount.CommandText = "SELECT COUNT(*) FROM pragma_table_info('users') WHERE name='profile'";
        // True only before the AddColumn call below first adds profile. A fresh database has no
        // users table yet, and a migrated one already has the column, so neither is backed up.
        if (hadUsersTable && Convert.ToInt32(preCount.ExecuteScalar()) == 0)
        {
            // The first account-capable migration preserves the previous
            // database before converting it (PRD: automatic backup before
            // migration). Later additive migrations skip this step.
            var backupFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(factory.DatabasePath))!, "backups");
            Directory.CreateDirectory(backupFolder);
            // The UTC timestamp plus a random GUID keeps two backups made in the same second from
            // colliding.
            var backup = Path.Combine(backupFolder,
                "before-accounts-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".db");
            using var dest = new SqliteConnection("Data Source=" + backup);
            dest.Open();
            // Uses SQLite's online backup to copy the open database into the new file.
            conn.BackupDatabase(dest);
        }
        using var cmd = conn.CreateCommand();
        // Existing tables are left untouched. On a new database, users is created without profile,
        // email or reset columns, and the AddColumn calls below add them.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS devices (
                id TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                location_name TEXT NOT NULL,
                host TEXT NOT NULL,
                http_port INTEGER NOT NULL,
                use_https INTEGER NOT NULL,
                rtsp_port INTEGER NOT NULL,
                sdk_port INTEGER,
                username TEXT NOT NULL,
                credential_key TEXT NOT NULL,
                validate_tls INTEGER NOT NULL,
                transport TEXT NOT NULL,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS users (
                id TEXT PRIMARY KEY,
                login TEXT NOT NULL UNIQUE,
                display_name TEXT NOT NULL,
                role INTEGER NOT NULL,
                password_hash BLOB NOT NULL,
                password_salt BLOB NOT NULL,
                enabled INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS audit_log (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                ts TEXT NOT NULL,
                user_login TEXT NOT NULL,
                action TEXT NOT NULL,
                details TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS export_jobs (
                id TEXT PRIMARY KEY,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS app_settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
        // Must come before the protect update, which reads and writes profile. The '{}' default
        // gives existing rows valid JSON for json_set.
        AddColumn(conn, "users", "profile", "TEXT NOT NULL DEFAULT '{}'");
        using (var protect = conn.CreateCommand())
        {
            // Protect exactly one existing factory Administrator. The order
            // is deterministic: explicit admin login first, then oldest row.
            protect.CommandText = """
                UPDATE users SET profile=json_set(profile, '$.IsProtectedAdmin', json('true'))
                WHERE id=(SELECT id FROM users WHERE role=1 ORDER BY CASE WHEN lower(login)='admin' THEN 0 ELSE 1 END, rowid LIMIT 1)
                AND NOT EXISTS(SELECT 1 FROM users WHERE json_extract(profile, '$.IsProtectedAdmin')=1)
                """;
            // The NOT EXISTS guard makes this a one-time mark. json('true') stores a JSON true,
            // which json_extract returns as 1, matching the guard on later runs. If no row has
            // role 1, nothing is updated.
            protect.ExecuteNonQuery();
        }
        AddColumn(conn, "users", "email", "TEXT NOT NULL DEFAULT ''");
        AddColumn(conn, "users", "reset_hash", "BLOB");
        AddColumn(conn, "users", "reset_until", "TEXT");
    }

    private static void AddColumn(SqliteConnection conn, string table, string column, string decl)
    {
        using var exists = conn.CreateCommand();
        exists.CommandText = "PRAGMA table_info(" + table + ")";
        using (var r = exists.ExecuteReader())
            while (r.Read()) if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        using var add = conn.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {decl}";
        add.ExecuteNonQuery();
    }
}
