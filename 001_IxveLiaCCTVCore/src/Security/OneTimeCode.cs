/*
 * Issues and checks six-digit reset codes. Generate zero-pads a random number below one million,
 * so 42 becomes 000042. Hash binds the trimmed code to the user id, so the same code hashes
 * differently for each user.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxveLia.CCTV.Core.Security;

public static class OneTimeCode
{
    public static TimeSpan Lifetime { get; } = TimeSpan.FromMinutes(10);

    public static string Generate() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public static byte[] Hash(string code, Guid userId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes($"{userId:N}:{code.Trim()}"));

    public static bool Matches(string code, Guid userId, byte[]? storedHash, DateTimeOffset? untilUtc)
    {
        // A missing hash or expiry, a past expiry, or a trimmed length other than six fails before
        // any hashing; FixedTimeEquals then compares the hashes in constant time.
        if (storedHash is null || storedHash.Length == 0 || untilUtc is null)
            return false;
        if (untilUtc.Value < DateTimeOffset.UtcNow)
            return false;
        if (code.Trim().Length != 6)
            return false;
        return CryptographicOperations.FixedTimeEquals(Hash(code, userId), storedHash);
    }
}
