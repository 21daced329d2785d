using Microsoft.Data.Sqlite;

namespace IxveLia.CCTV.Storage;

/// <summary>Opens a short-lived connection. For single-process desktop use, briefly-held exclusive
/// connections are fine and let external tools also open the file to browse/debug it.</summary>
public sealed class SqliteConnectionFactory
{
    public string DatabasePath { get; }

    public SqliteConnectionFactory(string? databasePath = null)
    {
        // The folder is created even when a custom path is passed, so the default location always
        // exists after construction.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveLia", "CCTV");
        Directory.CreateDirectory(dir);
        DatabasePath = databasePath ?? Path.Combine(dir, "ixvelia-cctv.db");
    }

    public SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        };
        var conn = new SqliteConnection(builder.ConnectionString);
        conn.Open();
        // Match the app's expectations: referential integrity + reasonable concurrency for the
        // writer-heavy logs tables across background services and the UI thread.
        using var pragma = conn.CreateCommand();
        // foreign_keys is off by default in SQLite for each new connection; WAL lets readers
        // proceed while another connection writes.
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        pragma.ExecuteNonQuery();
        return conn;
    }
}
