/*
 * Verifies a signed licence envelope from the licence server and returns its claims. Verify checks
 * the algorithm name, decodes the base64url payload and signature, and checks the RS256 signature
 * with the server's PEM public key. Only then does it deserialise the payload and compare each
 * claim with this machine, key, e-mail, device and optional challenge. KeyHash and Encode are
 * public helpers for the hashed key and for base64url text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace EvteVik.Desktop.Services.Licensing;

/// <summary>What a signed licence payload states; times are Unix seconds.</summary>
public sealed record LicenseClaims(string MachineId, string KeyHash, string Email, string DeviceId, string? ChallengeId,
    long IssuedAt, long ExpiresAt, long NextCheckAt);

/// <summary>
/// Checks the licence server's envelope: its RS256 signature over the payload with the server's
/// public key, then every claim against this installation. Any mismatch throws.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Web defaults use camelCase names matched case-insensitively, so lowercase JSON properties
    /// bind to LicenseClaims.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>SHA-256 of the installation key's public part, as lowercase hex.</summary>
    public static string KeyHash(RSA key) => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>Base64url without padding.</summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string text)
    {
        var value = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding, e.g. 22 characters get two '=' to reach 24, and a length already a
        // multiple of 4 gets none.
        return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
    }

    public static LicenseClaims Verify(LicenseEnvelope envelope, string serverKey, string machineId, string keyHash, string email,
        string deviceId, DateTimeOffset now, string? challengeId)
    {
        if (envelope.Algorithm != "RS256") throw new InvalidDataException("Nieobsługiwany podpis licencji.");
        var payload = Decode(envelope.Payload);
        using var server = RSA.Create();
        try { server.ImportFromPem(serverKey); }
        catch (ArgumentException ex) { throw new CryptographicException("Nieprawidłowy klucz serwera licencji.", ex); }
        // The signature covers the raw payload bytes, so it is checked before the JSON is parsed
        // at all.
        if (!server.VerifyData(payload, Decode(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Podpis licencji jest nieprawidłowy.");
        var claims = JsonSerializer.Deserialize<LicenseClaims>(payload, Json) ?? throw new InvalidDataException("Pusta licencja.");
        var time = now.ToUnixTimeSeconds();
        // Email matches ignoring case, and ChallengeId is compared only when one is expected.
        // IssuedAt may be up to 300 seconds ahead of now, e.g. at now 1000 an IssuedAt of 1300
        // passes and 1301 fails. ExpiresAt must be strictly later than now.
        if (claims.MachineId != machineId || claims.KeyHash != keyHash || !string.Equals(claims.Email, email, StringComparison.OrdinalIgnoreCase) ||
            claims.DeviceId != deviceId || (challengeId is not null && claims.ChallengeId != challengeId) ||
            claims.IssuedAt > time + 300 || claims.ExpiresAt <= time || claims.NextCheckAt <= 0)
            throw new InvalidDataException("Licencja nie dotyczy tego stanowiska albo wygasła.");
        return claims;
    }
}
