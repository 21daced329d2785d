/*
 * Keeps named secrets as one encrypted file per key. On Windows it uses DPAPI in CurrentUser
 * scope. Elsewhere it uses AES under a random key from fallback.key, with the IV stored in front
 * of the ciphertext. Load returns null only when the file is missing; a failed decryption throws
 * to the caller.
 */
using System.Security.Cryptography;
using System.Text;
using IxveLia.CCTV.Core.Abstractions;

namespace IxveLia.CCTV.Storage;

public sealed class ProtectedCredentialStore : ICredentialStore
{
    private readonly string _folder;

    public ProtectedCredentialStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "IxveLia", "CCTV", "cred");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(_folder);
    }

    public void Save(string key, string secret)
    {
        var protectedData = Protect(Encoding.UTF8.GetBytes(secret));
        // Overwrites any earlier value for the same key.
        File.WriteAllBytes(PathFor(key), protectedData);
    }

    public string? Load(string key)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return null;
        var stored = File.ReadAllBytes(path);
        var clear = Unprotect(stored);
        return Encoding.UTF8.GetString(clear);
    }

    public void Delete(string key)
    {
        var path = PathFor(key);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(string key)
    {
        // Any key maps to a fixed 64-character hex name, so keys containing characters that are
        // invalid in paths still work. The ".dpapi" extension is used on every platform.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_folder, name + ".dpapi");
    }

    private byte[] Protect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

        return EncryptFallback(data);
    }

    private byte[] Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        return DecryptFallback(data);
    }

    private byte[] EncryptFallback(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = FallbackKey();
        aes.GenerateIV();
        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(data, 0, data.Length);
        // Stored layout: 16-byte IV followed by the ciphertext.
        return aes.IV.Concat(cipher).ToArray();
    }

    private byte[] DecryptFallback(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = FallbackKey();
        // Reads the IV back from the first 16 bytes and decrypts the remainder.
        aes.IV = data[..16];
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, 16, data.Length - 16);
    }

    /// <summary>
    /// A random key made once per folder and kept in a file only its owner may read, so the key
    /// cannot be worked out from the user name.
    /// </summary>
    private byte[] FallbackKey()
    {
        var path = Path.Combine(_folder, "fallback.key");
        try
        {
            // CreateNew fails if the file exists, and the filter swallows only that case. When
            // callers race, the first write wins and all of them read the same file. The
            // owner-only mode applies at creation.
            using var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            file.Write(RandomNumberGenerator.GetBytes(32));
        }
        catch (IOException) when (File.Exists(path)) { }
        // The key is read from disk on every encrypt and decrypt.
        return File.ReadAllBytes(path);
    }
}
