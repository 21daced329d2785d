/*
 * Seeds an empty user repository with two accounts. One is the protected Administrator, with the
 * default password that SetupAsync accepts. The other is an operator whose password is random and
 * never returned. Neither sets SecurityConfigured here.
 */
using System.Security.Cryptography;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Storage;

public static class BootstrapUsers
{
    public static async Task EnsureDefaultAdminAsync(IUserRepository users, IPasswordHasher hasher, CancellationToken ct = default)
    {
        // Any existing user skips seeding entirely, so repeated starts add nothing.
        if ((await users.GetAllAsync(ct)).Count > 0) return;
        hasher.CreateHash("ZmienHaslo1!", out var adminHash, out var adminSalt);
        await users.SaveAsync(new AppUser { Login = "admin", DisplayName = "Administrator", Role = UserRole.Administrator, IsProtectedAdmin = true, PasswordHash = adminHash, PasswordSalt = adminSalt }, ct);
        // The operator gets a random password that nobody knows: the administrator sets a real one.
        hasher.CreateHash(Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), out var operatorHash, out var operatorSalt);
        await users.SaveAsync(new AppUser { Login = "ochrona", DisplayName = "Operator", Role = UserRole.Operator, PasswordHash = operatorHash, PasswordSalt = operatorSalt }, ct);
    }
}
