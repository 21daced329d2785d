/*
 * Authenticates users and manages their credentials: password login with an optional remembered
 * automatic-login ticket, one-time setup of the protected Administrator, password-reset codes sent
 * by e-mail, password changes and account deletion. Every decision re-reads the account through
 * Fresh or the repository, so it acts on stored state and not on an object the caller passes in.
 * Each account's AuthenticationVersion is a GUID that is rotated on setup, on a password change
 * and when another login takes over the remembered slot. The saved Ticket carries that version, so
 * rotating it makes older remembered logins fail. LoginAsync, SetupAsync, RequestCodeAsync and
 * ChangePasswordAsync each hold _gate for their whole body, so their read-modify-save steps do not
 * interleave.
 */
using System.Net.Mail;
using System.Text.Json;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Security;

namespace IxveLia.CCTV.Storage;

public sealed class AccountSecurity
{
    /// <summary>
    /// Credential-store key under which the JSON Ticket for the single remembered login is saved.
    /// </summary>
    private const string AutoKey = "app:automatic-login";
    private readonly IUserRepository users;
    private readonly IPasswordHasher hasher;
    private readonly ICredentialStore credentials;
    private readonly IMailSender mail;
    /// <summary>
    /// One-slot semaphore. It is always released in a finally block, so a thrown exception does not
    /// leave it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountSecurity(IUserRepository users, IPasswordHasher hasher, ICredentialStore credentials, IMailSender mail)
    {
        this.users = users; this.hasher = hasher; this.credentials = credentials; this.mail = mail;
    }

    /// <summary>
    /// Length is checked before equality, so a short pair that also differs reports the length
    /// error.
    /// </summary>
    public static void ValidatePassword(string password, string confirmation)
    {
        if (password.Length < 8) throw new ArgumentException("Hasło musi mieć co najmniej 8 znaków.");
        if (password != confirmation) throw new ArgumentException("Hasła nie są takie same.");
    }

    public static void ValidateEmail(string email, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(email) && !required) return;
        if (!MailAddress.TryCreate(email, out var parsed) || parsed.Address != email.Trim())
            throw new ArgumentException("Podaj poprawny adres e-mail.");
    }

    /// <summary>
    /// Loads all accounts and matches by id, skipping disabled ones. A missing or disabled account
    /// becomes UnauthorizedAccessException.
    /// </summary>
    private async Task<AppUser> Fresh(Guid id) =>
        (await users.GetAllAsync()).FirstOrDefault(u => u.Id == id && u.IsEnabled)
        ?? throw new UnauthorizedAccessException("Konto jest niedostępne.");

    /// <summary>
    /// Returns null rather than throwing in every failure case: no saved ticket, bad JSON, a
    /// missing or disabled account (Fresh's throw is caught), or a store read that fails.
    /// </summary>
    public async Task<AppUser?> AutomaticLoginAsync()
    {
        try
        {
            var value = credentials.Load(AutoKey);
            if (value is null) return null;
            var ticket = JsonSerializer.Deserialize<Ticket>(value);
            if (ticket is null) return null;
            var user = await Fresh(ticket.Id);
            // The ticket is honoured only while setup is complete, auto-login is still on and the
            // version is unchanged. Any later rotation of AuthenticationVersion makes this
            // comparison fail.
            return user.SecurityConfigured && user.AutoLoginEnabled && user.AuthenticationVersion == ticket.Version ? user : null;
        }
        catch { return null; }
    }

    public async Task<AppUser> LoginAsync(string login, string password, bool remember)
    {
        await _gate.WaitAsync();
        try
        {
            // The login is trimmed before lookup; the password is used exactly as typed.
            var user = await users.FindByLoginAsync(login.Trim())
                ?? throw new UnauthorizedAccessException("Nieprawidłowy login lub hasło.");
            // An unknown login and a wrong password give the same message, so the caller cannot
            // tell which one failed.
            if (!user.IsEnabled || !user.SecurityConfigured || !hasher.Verify(password, user.PasswordHash, user.PasswordSalt))
                throw new UnauthorizedAccessException("Nieprawidłowy login lub hasło.");
            // A device can store only one automatic-login session. Switching
            // Administrator ↔ Operator atomically moves that single slot.
            foreach (var other in (await users.GetAllAsync()).Where(other => other.Id != user.Id && other.AutoLoginEnabled))
            { other.AutoLoginEnabled = false; other.AuthenticationVersion = Guid.NewGuid(); await users.SaveAsync(other); }
            // With remember false, auto-login is switched off and the saved ticket is deleted
            // below.
            user.AutoLoginEnabled = remember;
            await users.SaveAsync(user);
            // The ticket is written after the account is saved, so it holds the version now stored
            // for this user.
            if (remember) credentials.Save(AutoKey, JsonSerializer.Serialize(new Ticket(user.Id, user.AuthenticationVersion)));
            else credentials.Delete(AutoKey);
            return user;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Refuses once any protected Administrator is configured. Otherwise there are two paths. An
    /// existing protected Administrator must prove its identity: the bootstrap default password or
    /// oldPassword. On a completely empty repository, a new protected "admin" account is created.
    /// </summary>
    public async Task<AppUser> SetupAsync(AppUser? existing, string? oldPassword, string password, string confirmation, string email)
    {
        await _gate.WaitAsync();
        try
        {
            ValidatePassword(password, confirmation);
            ValidateEmail(email, true);
            var all = await users.GetAllAsync();
            // Checked before either path, so setup cannot run a second time.
            if (all.Any(u => u.IsProtectedAdmin && u.SecurityConfigured)) throw new InvalidOperationException("Administrator został już skonfigurowany.");
            AppUser user;
            if (existing is not null)
            {
                user = await Fresh(existing.Id);
                if (!user.IsProtectedAdmin) throw new UnauthorizedAccessException();
                // While the stored hash still matches the bootstrap default password, oldPassword
                // is not needed. Only when it no longer matches is oldPassword checked.
                if (!hasher.Verify("ZmienHaslo1!", user.PasswordHash, user.PasswordSalt) &&
                    !hasher.Verify(oldPassword!, user.PasswordHash, user.PasswordSalt))
                    throw new UnauthorizedAccessException("Podaj dotychczasowe hasło Administratora.");
            }
            else
            {
                // A new account is created only when the repository holds no users at all;
                // otherwise the caller must pass the existing Administrator.
                if (all.Count != 0) throw new InvalidOperationException("Wybierz istniejącego Administratora.");
                user = new AppUser { Login = "admin", DisplayName = "Administrator", Role = UserRole.Administrator, IsProtectedAdmin = true };
            }
            hasher.CreateHash(password, out var hash, out var salt);
            user.PasswordHash = hash; user.PasswordSalt = salt; user.Email = email.Trim(); user.SecurityConfigured = true;
            // The role is forced to Administrator and auto-login is switched off. The version is
            // rotated so that any earlier ticket fails.
            user.Role = UserRole.Administrator; user.AutoLoginEnabled = false; user.AuthenticationVersion = Guid.NewGuid();
            await users.SaveAsync(user);
            return user;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only the hash of the code is stored, bound to the user id. The code expires 10 minutes after
    /// the request and resets the failure counter. The plain code exists only in the e-mail body.
    /// </summary>
    public async Task RequestCodeAsync(string login)
    {
        await _gate.WaitAsync();
        try
        {
            var user = await users.FindByLoginAsync(login.Trim())
                   ?? throw new InvalidOperationException("Nie można wysłać kodu dla tego konta.");
            // An unknown login and a disabled account get the same message.
            if (!user.IsEnabled)
                throw new InvalidOperationException("Nie można wysłać kodu dla tego konta.");
            ValidateEmail(user.Email, true);
            // Throttle based on the last request time. A second request 30 seconds after the first
            // is rejected, because 30 s is less than one minute. A request at 61 s proceeds.
            if (user.ResetRequestedUtc is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromMinutes(1))
                throw new InvalidOperationException("Kolejny kod można wysłać po minucie.");
            var code = OneTimeCode.Generate();
            user.PasswordResetHash = OneTimeCode.Hash(code, user.Id);
            user.PasswordResetUntilUtc = DateTimeOffset.UtcNow.AddMinutes(10);
            user.ResetRequestedUtc = DateTimeOffset.UtcNow;
            user.ResetFailedAttempts = 0;
            // Saved before sending, so the code already matches when the mail arrives.
            await users.SaveAsync(user);
            try
            {
                var body = "Kod zmiany hasła: " + code + "\nKod jest jednorazowy i ważny przez 10 minut. Jeśli nie zlecano zmiany, zignoruj tę wiadomość.";
                await mail.SendAsync(user.Email!, "IxveLia CCTV — kod zmiany hasła", body);
            }
            catch
            {
                // Never leave an unusable challenge behind when delivery fails;
                // the request can be repeated immediately.
                user.PasswordResetHash = null;
                user.PasswordResetUntilUtc = null;
                await users.SaveAsync(user);
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Succeeds if any one of three checks passes. First, an Administrator actor resets another
    /// account that is not the protected Administrator. Second, the actor is the target and
    /// supplies the correct current password. Third, a supplied code matches an unexpired challenge
    /// with fewer than 5 failures.
    /// </summary>
    public async Task<AppUser> ChangePasswordAsync(Guid targetId, Guid? actorId, string? current, string? code, string password, string confirmation)
    {
        await _gate.WaitAsync();
        try
        {
            ValidatePassword(password, confirmation);
            var user = await Fresh(targetId);
            var actor = actorId is { } id ? await Fresh(id) : null;
            // A null actor makes this false, because a null role does not equal Administrator.
            var adminResetsOperator = actor?.Role == UserRole.Administrator && actor.Id != user.Id && !user.IsProtectedAdmin;
            var self = actor?.Id == user.Id && current is not null && hasher.Verify(current, user.PasswordHash, user.PasswordSalt);
            // Expiry and the failure limit are checked here before the code is compared.
            var otp = code is not null && user.ResetFailedAttempts < 5 &&
                      user.PasswordResetUntilUtc is { } until && until > DateTimeOffset.UtcNow &&
                      OneTimeCode.Matches(code, user.Id, user.PasswordResetHash, user.PasswordResetUntilUtc);
            if (!adminResetsOperator && !self && !otp)
            {
                // Only a failed attempt that supplied a code is counted; a wrong current password
                // alone is not. The fifth failure moves the counter from 4 to 5 and clears the
                // challenge, so even the correct code is rejected afterwards until a new one is
                // requested.
                if (code is not null)
                {
                    user.ResetFailedAttempts++;
                    if (user.ResetFailedAttempts >= 5) { user.PasswordResetHash = null; user.PasswordResetUntilUtc = null; }
                    await users.SaveAsync(user);
                }
                throw new UnauthorizedAccessException("Nieprawidłowe obecne hasło lub kod jest błędny / wygasł.");
            }
            hasher.CreateHash(password, out var hash, out var salt);
            // Clearing the challenge and the counter means a used code cannot be applied again.
            user.PasswordHash = hash; user.PasswordSalt = salt; user.PasswordResetHash = null; user.PasswordResetUntilUtc = null;
            user.ResetFailedAttempts = 0;
            // Rotating the version and switching off auto-login ends remembered sessions. Setting
            // SecurityConfigured lets an account whose password an Administrator has just set pass
            // LoginAsync, which requires it.
            user.AuthenticationVersion = Guid.NewGuid(); user.AutoLoginEnabled = false; user.SecurityConfigured = true;
            await users.SaveAsync(user);
            return user;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Both accounts are re-read, so a disabled actor or target throws. The actor must be an
    /// Administrator and cannot delete itself or the protected Administrator.
    /// </summary>
    public async Task DeleteAsync(Guid actorId, Guid targetId)
    {
        var actor = await Fresh(actorId); var user = await Fresh(targetId);
        if (actor.Role != UserRole.Administrator || user.IsProtectedAdmin || actor.Id == targetId)
            throw new UnauthorizedAccessException("Nie można usunąć konta Administrator ani własnego konta.");
        await users.DeleteAsync(targetId);
    }

    /// <summary>
    /// The JSON payload stored under AutoKey: the user id and the AuthenticationVersion at login
    /// time.
    /// </summary>
    private sealed record Ticket(Guid Id, Guid Version);
}
