/*
 * Keeps the registry of recorder devices in the devices table, one row per device id. SaveAsync
 * writes selected fields into their own columns, which serve for sorting and querying, and also
 * writes the whole object serialized as JSON into the json column. Both read methods return only
 * what deserializes from that json column. Every method opens its own short-lived connection
 * through the factory.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Storage;

/// <summary>Registry of Hikvision DVR/NVRs. Queryable columns are kept; the full document is stored
/// as JSON for forward compatibility.</summary>
public sealed class SqliteDeviceRepository : IDeviceRepository
{
    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// These serializer options are shared by reads and writes, so stored JSON always round-trips
    /// with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public SqliteDeviceRepository(SqliteConnectionFactory factory) { _factory = factory; }

    public async Task<IReadOnlyList<NvrDevice>> GetAllAsync(CancellationToken ct = default)
    {
        var list = new List<NvrDevice>();
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // Sorting uses the copied columns rather than the JSON, so list order follows location
        // first and then display name.
        cmd.CommandText = "SELECT json FROM devices ORDER BY location_name, display_name";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var device = JsonSerializer.Deserialize<NvrDevice>(reader.GetString(0), Json);
            // A row whose JSON deserializes to null is skipped without error, so the list can be
            // shorter than the row count.
            if (device is not null) list.Add(device);
        }
        return list;
    }

    public async Task<NvrDevice?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT json FROM devices WHERE id = $id";
        // The id is matched as text in the same Guid string format that SaveAsync writes, so both
        // sides must keep using Guid.ToString().
        cmd.Parameters.AddWithValue("$id", id.ToString());
        // A missing row makes ExecuteScalarAsync return null, and the as-cast also turns a
        // non-string value into null, so either case yields a null device.
        var s = await cmd.ExecuteScalarAsync(ct) as string;
        return s is null ? null : JsonSerializer.Deserialize<NvrDevice>(s, Json);
    }

    public async Task SaveAsync(NvrDevice device, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // This is an upsert on id: the first save inserts, later saves overwrite every column,
        // including the JSON, in one statement.
        cmd.CommandText = """
            INSERT INTO devices (id, display_name, location_name, host, http_port, use_https, rtsp_port, sdk_port, username, credential_key, validate_tls, transport, json)
            VALUES ($id,$dn,$ln,$host,$hp,$https,$rp,$sdk,$user,$ck,$tls,$tr,$json)
            ON CONFLICT(id) DO UPDATE SET
              display_name=$dn, location_name=$ln, host=$host, http_port=$hp, use_https=$https, rtsp_port=$rp,
              sdk_port=$sdk, username=$user, credential_key=$ck, validate_tls=$tls, transport=$tr, json=$json;
            """;
        cmd.Parameters.AddWithValue("$id", device.Id.ToString());
        cmd.Parameters.AddWithValue("$dn", device.DisplayName);
        cmd.Parameters.AddWithValue("$ln", device.LocationName);
        cmd.Parameters.AddWithValue("$host", device.Host);
        cmd.Parameters.AddWithValue("$hp", device.HttpPort);
        // Booleans are stored as the integers 1 and 0.
        cmd.Parameters.AddWithValue("$https", device.UseHttps ? 1 : 0);
        cmd.Parameters.AddWithValue("$rp", device.RtspPort);
        cmd.Parameters.AddWithValue("$sdk", device.SdkPort);
        cmd.Parameters.AddWithValue("$user", device.Username);
        cmd.Parameters.AddWithValue("$ck", device.CredentialKey);
        cmd.Parameters.AddWithValue("$tls", device.ValidateTls ? 1 : 0);
        // The transport enum is stored by its name, not its number.
        cmd.Parameters.AddWithValue("$tr", device.TransportKind.ToString());
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(device, Json));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = _factory.Open();
        await using var cmd = conn.CreateCommand();
        // Deleting an unknown id affects no rows and does not throw.
        cmd.CommandText = "DELETE FROM devices WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
