/*
 * Keeps a per-installation RSA key and registration in an ICredentialStore, and asks a licensing
 * server whether this machine may run. The constructor loads or creates the identity.
 * RegisterAsync signs the email, machine id and key hash and stores the device id the server
 * returns. CheckAsync signs a server challenge, checks the signed lease that comes back and caches
 * it. When the server can't be reached, Offline accepts the cached lease instead. A semaphore runs
 * register and check one at a time, since both replace the identity or the cached lease.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLia.CCTV.Core.Abstractions;

namespace EvteVik.Desktop.Services.Licensing;

public sealed class LicenseService
{
    /// <summary>
    /// Store keys for the identity record and for the last verified lease.
    /// </summary>
    private const string IdentityKey = "license:installation-v1", LeaseKey = "license:lease-v1";
    private readonly ICredentialStore _store;
    private readonly HttpClient _http;
    private readonly string _serverKey;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _version;
    private Identity _identity;
    public string MachineId { get; }
    public string Email => _identity.Email;
    /// <summary>
    /// Allows one operation at a time, so RegisterAsync and CheckAsync never interleave their reads
    /// and writes of _identity and the lease.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stays at MinValue until the first CheckAsync, which then sets it on every path.
    /// </summary>
    public DateTimeOffset NextCheckUtc { get; private set; } = DateTimeOffset.MinValue;
    public LicenseService(ICredentialStore store, string serverKey, string machineId, HttpClient? http = null, Func<DateTimeOffset>? clock = null, bool useHardwareKey = false)
    {
        _store = store; _serverKey = serverKey; MachineId = machineId; _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "unknown";
        // With the default client, a timeout after 12 seconds surfaces as TaskCanceledException,
        // which CheckAsync handles as offline.
        _http = http ?? new HttpClient { BaseAddress = new Uri("https://licensing.example/"), Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 64 * 1024 };
        // Opening the device key checks that a stored hardware key still exists. On any failure
        // (no record, bad JSON, missing key), a new identity replaces the old one, so email and
        // device id are lost and registration must be repeated.
        try { _identity = JsonSerializer.Deserialize<Identity>(_store.Load(IdentityKey) ?? "null") ?? throw new InvalidDataException(); using (DeviceKey()) ; }
        catch { _identity = CreateIdentity(useHardwareKey); SaveIdentity(); }
    }
    /// <summary>
    /// Reads the embedded resource as text and throws if the assembly lacks it.
    /// </summary>
    public static string EmbeddedPublicKey()
    {
        using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream("IxveLia.LicensePublicKey") ?? throw new InvalidOperationException("Brak klucza licencji.");
        using var reader = new StreamReader(stream); return reader.ReadToEnd();
    }
    private void SaveIdentity() => _store.Save(IdentityKey, JsonSerializer.Serialize(_identity));
    /// <summary>
    /// Uses the platform key when a CNG name is stored, otherwise imports the PEM private key. The
    /// caller disposes the result.
    /// </summary>
    private RSA DeviceKey()
    {
        if (_identity.CngKeyName is { } name)
        {
            using var key = CngKey.Open(name, CngProvider.MicrosoftPlatformCryptoProvider);
            return new RSACng(key);
        }
        var rsa = RSA.Create(); rsa.ImportFromPem(_identity.PrivateKey); return rsa;
    }
    /// <summary>
    /// On Windows, with hardware requested, first tries a persisted non-exportable 2048-bit signing
    /// key in the platform provider. That identity keeps only the key name and an empty PEM. If
    /// creation throws, it falls back to a software key stored as PEM.
    /// </summary>
    private static Identity CreateIdentity(bool hardware)
    {
        if (hardware && OperatingSystem.IsWindows())
            try
            {
                var name = "IxveLia.License." + Guid.NewGuid().ToString("N");
                var parameters = new CngKeyCreationParameters { Provider = CngProvider.MicrosoftPlatformCryptoProvider, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
                parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None)); using var created = CngKey.Create(CngAlgorithm.Rsa, name, parameters); return new Identity("", "", "", name);
            }
            catch (CryptographicException) { } catch (PlatformNotSupportedException) { }
        using var rsa = RSA.Create(2048); return new Identity(rsa.ExportPkcs8PrivateKeyPem());
    }
    public async Task RegisterAsync(string email)
    {
        email = email.Trim().ToLowerInvariant();
        if (!MailAddress.TryCreate(email, out var address) || address.Address != email) throw new ArgumentException("Podaj poprawny e-mail licencji.");
        await _gate.WaitAsync();
        try
        {
            using var rsa = DeviceKey(); var hash = LicenseVerifier.KeyHash(rsa);
            // The device proves it holds the private key by signing this newline-joined string.
            // The public key goes in the same request.
            var request = $"IxveLia-Register/v1\n{email}\n{MachineId}\n{hash}";
            var signature = LicenseVerifier.Encode(rsa.SignData(Encoding.UTF8.GetBytes(request), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            using var response = await _http.PostAsJsonAsync("api/v1/register.php", new
            {
                email,
                machineId = MachineId,
                publicKey = rsa.ExportSubjectPublicKeyInfoPem(),
                requestSignature = signature,
                deviceName = Environment.MachineName,
                appVersion = _version
            });
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(response.StatusCode == HttpStatusCode.Conflict ? "Ta instalacja jest już przypisana lub osiągnięto limit. Skontaktuj się z administratorem." : "Nie przyjęto zgłoszenia. Spróbuj później.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The device id must parse as a GUID before it is saved.
            if (!Guid.TryParse(document.RootElement.GetProperty("deviceId").GetString(), out _)) throw new InvalidDataException("Nieprawidłowe zgłoszenie serwera.");
            // The old lease is deleted so that a lease issued under an earlier registration can't
            // serve as the offline fallback.
            _identity = _identity with { Email = email, DeviceId = document.RootElement.GetProperty("deviceId").GetString()! }; SaveIdentity(); _store.Delete(LeaseKey);
        }
        finally { _gate.Release(); }
    }
    public async Task<LicenseResult> CheckAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Set first so that every return path, unregistered and denied included, leaves a
            // retry time 15 minutes out. Successful online and offline paths then replace it.
            NextCheckUtc = _clock().AddMinutes(15);
            // Without a device id, no request is sent.
            if (_identity.DeviceId.Length == 0) return new(false, "unregistered", "Zgłoś ten komputer, aby uzyskać licencję.", false);
            using var rsa = DeviceKey(); var keyHash = LicenseVerifier.KeyHash(rsa);
            try
            {
                using var challenge = await _http.PostAsJsonAsync("api/v1/challenge.php", new { deviceId = _identity.DeviceId, machineId = MachineId });
                // Server errors (5xx) are thrown as network errors so they go to the offline
                // fallback. Other failures deny the device and drop the lease.
                if ((int)challenge.StatusCode >= 500) throw new HttpRequestException();
                if (!challenge.IsSuccessStatusCode) return Denied("unknown_device", "Nie rozpoznano instalacji. Wyślij zgłoszenie ponownie.");
                var text = await challenge.Content.ReadAsStringAsync(); using var doc = JsonDocument.Parse(text);
                var id = doc.RootElement.GetProperty("challengeId").GetString()!; var value = doc.RootElement.GetProperty("challenge").GetString()!;
                // The signature covers the challenge id, the challenge value and the machine id,
                // so it can't be reused for another challenge or machine.
                var signature = LicenseVerifier.Encode(rsa.SignData(Encoding.UTF8.GetBytes($"IxveLia-License/v1\n{id}\n{value}\n{MachineId}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                using var check = await _http.PostAsJsonAsync("api/v1/check.php", new { deviceId = _identity.DeviceId, machineId = MachineId, challengeId = id, signature, appVersion = _version });
                if ((int)check.StatusCode >= 500) throw new HttpRequestException();
                if (!check.IsSuccessStatusCode)
                {
                    var status = "rejected";
                    // The status is taken from an error body if it has one. A missing or
                    // unparsable body leaves "rejected", which maps to the generic refusal
                    // message.
                    try { using var errorDoc = JsonDocument.Parse(await check.Content.ReadAsStringAsync()); if (errorDoc.RootElement.TryGetProperty("status", out var statusValue)) status = statusValue.GetString() ?? status; }
                    catch (JsonException) { }
                    text = status;
                    var result = status switch { "pending" => "Komputer oczekuje na zatwierdzenie administratora.", "expired" => "Licencja wygasła.", "revoked" => "Licencja tego komputera została cofnięta.", _ => "Serwer nie potwierdził uprawnienia tego komputera." };
                    return Denied(text, result);
                }
                // A success response that carries a "status" field is still a refusal (for example
                // pending approval), not a lease.
                var responseText = await check.Content.ReadAsStringAsync(); using (var statusDoc = JsonDocument.Parse(responseText)) if (statusDoc.RootElement.TryGetProperty("status", out var pending))
                    { var status = pending.GetString() ?? "rejected"; text = status; var result = status switch { "pending" => "Komputer oczekuje na zatwierdzenie administratora.", "expired" => "Licencja wygasła.", "revoked" => "Licencja tego komputera została cofnięta.", _ => "Serwer nie przyznał licencji." }; return Denied(text, result); }
                var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(responseText, LicenseVerifier.Json) ?? throw new InvalidDataException();
                // Passing the challenge id ties the online lease to this exchange. Offline checks
                // pass null instead.
                var claims = LicenseVerifier.Verify(envelope, _serverKey, MachineId, keyHash, Email, _identity.DeviceId, _clock(), id);
                // The lease is cached with the current time, which becomes the baseline for the
                // clock check in Offline.
                _store.Save(LeaseKey, JsonSerializer.Serialize(new Cached(envelope, _clock())));
                // Once verified, the server's claims set when the next check is due.
                NextCheckUtc = DateTimeOffset.FromUnixTimeSeconds(claims.NextCheckAt);
                return new LicenseResult(true, "active", "Licencja aktywna.", false, DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Offline(keyHash); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or CryptographicException or FormatException) { return Denied("invalid_license", "Nieprawidłowa odpowiedź licencji. Uprawnienie nie zostało przyznane."); }
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Example: last observed 12:00. At 11:56 the lease is accepted. At 11:54 it is denied and
    /// deleted.
    /// </summary>
    private LicenseResult Offline(string hash)
    {
        try
        {
            var cached = JsonSerializer.Deserialize<Cached>(_store.Load(LeaseKey) ?? "null") ?? throw new InvalidDataException();
            var now = _clock(); if (now < cached.LastObservedUtc.AddMinutes(-5)) return Denied("clock_changed", "Zegar komputera został cofnięty. Wymagane połączenie z serwerem licencji.");
            // LastObservedUtc only moves forward, so setting the clock back later is still
            // detected.
            var claims = LicenseVerifier.Verify(cached.Envelope, _serverKey, MachineId, hash, Email, _identity.DeviceId, _clock(), null); _store.Save(LeaseKey, JsonSerializer.Serialize(cached with { LastObservedUtc = _clock() > cached.LastObservedUtc ? _clock() : cached.LastObservedUtc }));
            // Example: now 10:00 and expiry 10:05 give a next check at 10:05, the earlier of
            // now+15 minutes and expiry.
            NextCheckUtc = DateTimeOffset.FromUnixTimeSeconds(Math.Min(_clock().AddMinutes(15).ToUnixTimeSeconds(), claims.ExpiresAt));
            return new LicenseResult(true, "offline", "Serwer chwilowo niedostępny — praca na podpisanym potwierdzeniu offline.", true, DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt));
        }
        catch { return new(false, "offline_expired", "Brak połączenia z serwerem i ważnego potwierdzenia offline. Spróbuj ponownie po przywróceniu internetu.", false); }
    }
    /// <summary>
    /// Every server-side refusal also removes the offline fallback.
    /// </summary>
    private LicenseResult Denied(string status, string message) { _store.Delete(LeaseKey); return new(false, status, message, false); }
    /// <summary>
    /// For a hardware identity PrivateKey is empty and CngKeyName is set. For a software identity
    /// CngKeyName is null.
    /// </summary>
    private sealed record Identity(string PrivateKey, string Email = "", string DeviceId = "", string? CngKeyName = null);
    /// <summary>
    /// Pairs the lease with the latest clock value seen while using it.
    /// </summary>
    private sealed record Cached(LicenseEnvelope Envelope, DateTimeOffset LastObservedUtc);
}

/// <summary>
/// The lease as the check endpoint returns it and as Cached stores it. LicenseVerifier.Verify
/// checks it against the server key.
/// </summary>
public sealed record LicenseEnvelope(string Algorithm, string Payload, string Signature);
