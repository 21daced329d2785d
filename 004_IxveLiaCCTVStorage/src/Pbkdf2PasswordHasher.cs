/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 at 120,000 iterations, producing 32 bytes from a fresh
 * 16-byte random salt. Verify re-derives with the stored salt and compares in constant time.
 */
using System.Security.Cryptography;
using IxveLia.CCTV.Core.Abstractions;

namespace IxveLia.CCTV.Storage;

public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int Iterations = 120_000;

    public void CreateHash(string password, out byte[] hash, out byte[] salt)
    {
        salt = RandomNumberGenerator.GetBytes(16);
        hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    }

    public bool Verify(string password, byte[] hash, byte[] salt)
    {
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        // Returns false when the stored hash length differs from 32.
        return CryptographicOperations.FixedTimeEquals(actual, hash);
    }
}
