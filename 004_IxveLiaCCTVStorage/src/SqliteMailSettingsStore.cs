using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Storage;

/// <summary>Persists <see cref="MailSettings"/> (SMTP credentials) in the shared SQLite file under key
/// <c>smtp</c>. SMTP wants the account password on every send, so it is kept out of the plain config row
/// and held in the credential store instead (same key <c>smtp</c>).</summary>
public sealed class SqliteMailSettingsStore : IMailSettingsStore
{
    private const string Key = "smtp";
    private readonly SqliteConnectionFactory _factory;
    private readonly ICredentialStore _creds;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public SqliteMailSettingsStore(SqliteConnectionFactory factory, ICredentialStore creds)
    {
        _factory = factory;
        _creds = creds;
    }

    public async Task<MailSettings> LoadAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", Key);
        var json = await cmd.ExecuteScalarAsync(ct) as string;
        // A missing or empty row gives default settings, so a first run loads without error.
        var settings = string.IsNullOrEmpty(json)
            ? new MailSettings()
            : (JsonSerializer.Deserialize<MailSettings>(json, Json) ?? new MailSettings());
        // Password comes from the credential store (never from the JSON blob).
        settings.Password = _creds.Load(Key) ?? "";
        return settings;
    }

    public async Task SaveAsync(MailSettings settings, CancellationToken ct = default)
    {
        // The secret is saved before the row; if the database write then fails, the credential
        // store already holds the new password.
        _creds.Save(Key, settings.Password ?? "");
        // Strip the password from the persisted row.
        var row = new MailSettings
        {
            Host = settings.Host,
            Port = settings.Port,
            UseSsl = settings.UseSsl,
            Username = settings.Username,
            FromAddress = settings.FromAddress,
            FromName = settings.FromName,
        };
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO app_settings (key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value = $v;
            """;
        cmd.Parameters.AddWithValue("$k", Key);
        cmd.Parameters.AddWithValue("$v", JsonSerializer.Serialize(row, Json));
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
