/*
 * Persists application users in the users table. Core fields such as login, role, password hash
 * and salt, and reset state have their own columns, while the remaining flags travel as a JSON
 * profile column. SaveAsync and DeleteAsync both read IsProtectedAdmin from the stored profile: a
 * save cannot demote or disable that user, and a delete leaves it in place. Map rebuilds an
 * AppUser by reading columns by index in the order fixed by SelectCols.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Storage;

public sealed class SqliteUserRepository : IUserRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteUserRepository(SqliteConnectionFactory factory) { _factory = factory; }

    /// <summary>
    /// Map reads these columns by position, so if this list is reordered Map must change with it;
    /// for example, index 10 must remain profile.
    /// </summary>
    private const string SelectCols = "id, login, display_name, role, password_hash, password_salt, enabled, email, reset_hash, reset_until, profile";

    public async Task<AppUser?> FindByLoginAsync(string login, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // COLLATE NOCASE makes the match case-insensitive, so "Admin" finds "admin"; if several
        // rows match, only the first is mapped.
        cmd.CommandText = $"SELECT {SelectCols} FROM users WHERE login = $l COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$l", login);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        return Map(reader);
    }

    public async Task<IReadOnlyList<AppUser>> GetAllAsync(CancellationToken ct = default)
    {
        var list = new List<AppUser>();
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SelectCols} FROM users ORDER BY login";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) list.Add(Map(reader));
        return list;
    }

    public async Task SaveAsync(AppUser user, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        // The protection check reads the stored row on the same connection before the write, so
        // the flag comes from the database and not from the incoming object.
        await using (var protect = conn.CreateCommand())
        {
            protect.CommandText = "SELECT COALESCE(json_extract(profile, '$.IsProtectedAdmin'),0) FROM users WHERE id=$id";
            protect.Parameters.AddWithValue("$id", user.Id.ToString());
            // For a new user no row exists, so the scalar is null and becomes 0; a stored profile
            // with IsProtectedAdmin true extracts as 1 and triggers the override.
            if (Convert.ToInt32(await protect.ExecuteScalarAsync(ct) ?? 0) == 1)
            {
                // These assignments change the caller's object, so after the call it also shows
                // the forced administrator role and enabled state.
                user.IsProtectedAdmin = true; user.Role = UserRole.Administrator; user.IsEnabled = true;
            }
        }
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO users (id, login, display_name, role, password_hash, password_salt, enabled, email, reset_hash, reset_until, profile)
            VALUES ($id,$l,$d,$r,$h,$s,$e,$mail,$rh,$ru,$profile)
            ON CONFLICT(id) DO UPDATE SET
              login=$l, display_name=$d, role=$r, password_hash=$h, password_salt=$s, enabled=$e,
              email=$mail, reset_hash=$rh, reset_until=$ru, profile=$profile;
            """;
        // The anonymous object's property names become the JSON keys, and they match AppUser's
        // property names, so Map can deserialize the profile straight into an AppUser.
        cmd.Parameters.AddWithValue("$profile", JsonSerializer.Serialize(new { user.IsProtectedAdmin, user.SecurityConfigured, user.AutoLoginEnabled, user.AuthenticationVersion, user.ResetFailedAttempts, user.ResetRequestedUtc }));
        cmd.Parameters.AddWithValue("$id", user.Id.ToString());
        cmd.Parameters.AddWithValue("$l", user.Login);
        cmd.Parameters.AddWithValue("$d", user.DisplayName);
        cmd.Parameters.AddWithValue("$r", (int)user.Role);
        cmd.Parameters.AddWithValue("$h", user.PasswordHash);
        cmd.Parameters.AddWithValue("$s", user.PasswordSalt);
        cmd.Parameters.AddWithValue("$e", user.IsEnabled ? 1 : 0);
        // A null email is stored as an empty string rather than NULL.
        cmd.Parameters.AddWithValue("$mail", user.Email ?? "");
        // An absent reset hash or expiry is stored as NULL; the expiry is written as round-trip
        // text for Map to parse.
        cmd.Parameters.AddWithValue("$rh", (object?)user.PasswordResetHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ru", (object?)user.PasswordResetUntilUtc?.ToString("O") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // The condition leaves a protected administrator's row in place, and the call still
        // returns normally.
        cmd.CommandText = "DELETE FROM users WHERE id = $id AND COALESCE(json_extract(profile, '$.IsProtectedAdmin'),0)=0";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static AppUser Map(SqliteDataReader reader)
    {
        // Columns 8 and 9 are nullable, so each is checked before it is read.
        var resetHash = reader.IsDBNull(8) ? null : (byte[])reader.GetValue(8);
        DateTimeOffset? until = null;
        // Expiry text that fails to parse leaves the value null, the same as a missing expiry.
        if (!reader.IsDBNull(9) && DateTimeOffset.TryParse(reader.GetString(9), out var u)) until = u;
        // The profile is deserialized into a temporary AppUser, and only its six profile fields
        // are copied into the result below.
        var profile = JsonSerializer.Deserialize<AppUser>(reader.GetString(10)) ?? new AppUser();

        return new AppUser
        {
            IsProtectedAdmin = profile.IsProtectedAdmin,
            SecurityConfigured = profile.SecurityConfigured,
            AutoLoginEnabled = profile.AutoLoginEnabled,
            AuthenticationVersion = profile.AuthenticationVersion,
            ResetFailedAttempts = profile.ResetFailedAttempts,
            ResetRequestedUtc = profile.ResetRequestedUtc,
            Id = Guid.Parse(reader.GetString(0)),
            Login = reader.GetString(1),
            DisplayName = reader.GetString(2),
            Role = (UserRole)reader.GetInt32(3),
            PasswordHash = (byte[])reader.GetValue(4),
            PasswordSalt = (byte[])reader.GetValue(5),
            IsEnabled = reader.GetInt32(6) == 1,
            Email = reader.IsDBNull(7) ? "" : reader.GetString(7),
            PasswordResetHash = resetHash,
            PasswordResetUntilUtc = until,
        };
    }
}
