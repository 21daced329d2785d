using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Storage;
using Microsoft.Data.Sqlite;
using netDumbster.smtp;

namespace IxveLia.Tests;

public sealed class StorageTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("cctv-storage-").FullName;
    readonly SqliteConnectionFactory _factory;
    readonly SqliteUserRepository _users;
    readonly ProtectedCredentialStore _credentials;
    readonly Pbkdf2PasswordHasher _hasher = new();

    public StorageTests()
    {
        _factory = new SqliteConnectionFactory(Path.Combine(_folder, "cctv.db"));
        SchemaMigrator.Ensure(_factory);
        _users = new SqliteUserRepository(_factory);
        _credentials = new ProtectedCredentialStore(Path.Combine(_folder, "cred"));
    }

    public void Dispose() { SqliteConnection.ClearAllPools(); try { Directory.Delete(_folder, true); } catch { } }

    sealed class FailingMail : IMailSender
    {
        public Task SendAsync(string to, string subject, string body, CancellationToken ct = default) => throw new SmtpFailure();
        public sealed class SmtpFailure : Exception { }
    }

    internal static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    async Task<(AccountSecurity Accounts, AppUser Admin)> ConfiguredAdminAsync(IMailSender? mail = null)
    {
        await BootstrapUsers.EnsureDefaultAdminAsync(_users, _hasher);
        var accounts = new AccountSecurity(_users, _hasher, _credentials, mail ?? new FailingMail());
        var seeded = await _users.FindByLoginAsync("admin");
        var admin = await accounts.SetupAsync(seeded, null, "Tajne-haslo1", "Tajne-haslo1", "admin@example.test");
        return (accounts, admin);
    }

    [Fact]
    public async Task SchemaMigrator_UpgradesOlderDatabaseWithBackupAndProtectsOneAdministrator()
    {
        var path = Path.Combine(_folder, "old", "old.db");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var conn = new SqliteConnection("Data Source=" + path))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE users (id TEXT PRIMARY KEY, login TEXT NOT NULL UNIQUE, display_name TEXT NOT NULL, role INTEGER NOT NULL, password_hash BLOB NOT NULL, password_salt BLOB NOT NULL, enabled INTEGER NOT NULL);
                INSERT INTO users VALUES ('11111111-1111-1111-1111-111111111111','boss','B',1,x'00',x'00',1);
                INSERT INTO users VALUES ('22222222-2222-2222-2222-222222222222','Admin','A',1,x'00',x'00',1);
                """;
            cmd.ExecuteNonQuery();
        }
        var factory = new SqliteConnectionFactory(path);
        SchemaMigrator.Ensure(factory);
        SchemaMigrator.Ensure(factory);
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(path)!, "backups"), "before-accounts-*.db"));
        var users = await new SqliteUserRepository(factory).GetAllAsync();
        Assert.Equal(["Admin"], users.Where(u => u.IsProtectedAdmin).Select(u => u.Login));
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public async Task DeviceRepository_SavesGetsListsAndDeletes()
    {
        var repo = new SqliteDeviceRepository(_factory);
        var device = new NvrDevice { DisplayName = "Brama", Host = "127.0.0.1", TransportKind = NvrTransportKind.Tcp8000, AllowedUserIds = [Guid.NewGuid()] };
        await repo.SaveAsync(device);
        device.DisplayName = "Brama 2";
        await repo.SaveAsync(device);
        Assert.Equal("Brama 2", (await repo.GetAsync(device.Id))!.DisplayName);
        Assert.Equal(device.AllowedUserIds, (await repo.GetAllAsync()).Single().AllowedUserIds);
        await repo.DeleteAsync(device.Id);
        Assert.Null(await repo.GetAsync(device.Id));
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task UserRepository_FindsByLoginIgnoringCaseAndShieldsProtectedAdmin()
    {
        var op = new AppUser { Login = "Ochrona", Email = "o@example.test" };
        await _users.SaveAsync(op);
        Assert.Equal(op.Id, (await _users.FindByLoginAsync("OCHRONA"))!.Id);
        var admin = new AppUser { Login = "admin", Role = UserRole.Administrator, IsProtectedAdmin = true };
        await _users.SaveAsync(admin);
        admin.Role = UserRole.Operator; admin.IsEnabled = false; admin.IsProtectedAdmin = false;
        await _users.SaveAsync(admin);
        var stored = (await _users.FindByLoginAsync("admin"))!;
        Assert.True(stored.IsProtectedAdmin && stored.IsEnabled && stored.Role == UserRole.Administrator);
        await _users.DeleteAsync(admin.Id);
        await _users.DeleteAsync(op.Id);
        Assert.Equal(["admin"], (await _users.GetAllAsync()).Select(u => u.Login));
    }

    [Fact]
    public async Task Bootstrap_SeedsAdministratorAndOperatorOnce()
    {
        await BootstrapUsers.EnsureDefaultAdminAsync(_users, _hasher);
        await BootstrapUsers.EnsureDefaultAdminAsync(_users, _hasher);
        var all = await _users.GetAllAsync();
        Assert.Equal(["admin", "ochrona"], all.Select(u => u.Login));
        Assert.True(all[0].IsProtectedAdmin);
        Assert.False(_hasher.Verify("ochrona", all[1].PasswordHash, all[1].PasswordSalt));
    }

    [Fact]
    public async Task Setup_ConfiguresProtectedAdministratorOnce()
    {
        var (accounts, admin) = await ConfiguredAdminAsync();
        Assert.True(admin.SecurityConfigured && admin.IsProtectedAdmin);
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.SetupAsync(admin, "Tajne-haslo1", "Inne-haslo12", "Inne-haslo12", "a@example.test"));
        await Assert.ThrowsAsync<ArgumentException>(() => new AccountSecurity(_users, _hasher, _credentials, new FailingMail()).SetupAsync(null, null, "krotkie", "krotkie", "a@example.test"));
    }

    [Fact]
    public async Task Login_RememberAllowsOneAutomaticSignInPerMachine()
    {
        var (accounts, admin) = await ConfiguredAdminAsync();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.LoginAsync("admin", "zle-haslo", false));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.LoginAsync("ochrona", "ochrona", false)); // not configured yet
        Assert.Equal(admin.Id, (await accounts.LoginAsync(" ADMIN ", "Tajne-haslo1", true)).Id);
        Assert.Equal(admin.Id, (await accounts.AutomaticLoginAsync())!.Id);
        var op = (await _users.FindByLoginAsync("ochrona"))!;
        await accounts.ChangePasswordAsync(op.Id, admin.Id, null, null, "Operator-123", "Operator-123");
        await accounts.LoginAsync("ochrona", "Operator-123", true);
        Assert.Equal(op.Id, (await accounts.AutomaticLoginAsync())!.Id);
        Assert.False((await _users.FindByLoginAsync("admin"))!.AutoLoginEnabled);
        await accounts.LoginAsync("ochrona", "Operator-123", false);
        Assert.Null(await accounts.AutomaticLoginAsync());
    }

    [Fact]
    public async Task ResetCode_SentByMail_ChangesPassword()
    {
        var port = FreePort();
        using var smtp = SimpleSmtpServer.Start(port);
        var settings = new SqliteMailSettingsStore(_factory, _credentials);
        await settings.SaveAsync(new MailSettings { Host = "127.0.0.1", Port = port, UseSsl = false, FromAddress = "cctv@example.test", FromName = "CCTV", Password = "smtp-secret" });
        var (accounts, admin) = await ConfiguredAdminAsync(new SmtpMailSender(settings));
        await accounts.RequestCodeAsync("admin");
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.RequestCodeAsync("admin"));
        Assert.Equal(1, smtp.ReceivedEmailCount);
        var mail = smtp.ReceivedEmail[0];
        var body = mail.MessageParts[0].BodyData;
        if (mail.Headers["Content-Transfer-Encoding"] == "base64") body = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
        var code = Regex.Match(body, @"\b\d{6}\b").Value;
        await accounts.ChangePasswordAsync(admin.Id, null, null, code, "Nowe-haslo-9", "Nowe-haslo-9");
        Assert.Equal(admin.Id, (await accounts.LoginAsync("admin", "Nowe-haslo-9", false)).Id);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.ChangePasswordAsync(admin.Id, null, null, code, "Kolejne-haslo", "Kolejne-haslo"));
    }

    [Fact]
    public async Task ResetCode_WithdrawnWhenSendingFails()
    {
        var (accounts, _) = await ConfiguredAdminAsync();
        await Assert.ThrowsAsync<FailingMail.SmtpFailure>(() => accounts.RequestCodeAsync("admin"));
        var stored = (await _users.FindByLoginAsync("admin"))!;
        Assert.Null(stored.PasswordResetHash);
        Assert.Null(stored.PasswordResetUntilUtc);
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.RequestCodeAsync("nikt"));
    }

    [Fact]
    public async Task ResetCode_LockedAfterFiveWrongAttempts()
    {
        var (accounts, admin) = await ConfiguredAdminAsync();
        var code = IxveLia.CCTV.Core.Security.OneTimeCode.Generate();
        var user = (await _users.FindByLoginAsync("admin"))!;
        user.PasswordResetHash = IxveLia.CCTV.Core.Security.OneTimeCode.Hash(code, user.Id);
        user.PasswordResetUntilUtc = DateTimeOffset.UtcNow.AddMinutes(10);
        await _users.SaveAsync(user);
        var wrong = code == "000000" ? "111111" : "000000";
        for (var i = 0; i < 5; i++)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.ChangePasswordAsync(admin.Id, null, null, wrong, "Nowe-haslo-9", "Nowe-haslo-9"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.ChangePasswordAsync(admin.Id, null, null, code, "Nowe-haslo-9", "Nowe-haslo-9"));
        Assert.Null((await _users.FindByLoginAsync("admin"))!.PasswordResetHash);
    }

    [Fact]
    public async Task ChangePassword_ByOwnPasswordOrByAdministratorForOperatorOnly()
    {
        var (accounts, admin) = await ConfiguredAdminAsync();
        var op = (await _users.FindByLoginAsync("ochrona"))!;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.ChangePasswordAsync(admin.Id, admin.Id, "zle-haslo", null, "Nowe-haslo-9", "Nowe-haslo-9"));
        await accounts.ChangePasswordAsync(admin.Id, admin.Id, "Tajne-haslo1", null, "Nowe-haslo-9", "Nowe-haslo-9");
        await accounts.ChangePasswordAsync(op.Id, admin.Id, null, null, "Operator-123", "Operator-123");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.ChangePasswordAsync(admin.Id, op.Id, null, null, "Przejete-123", "Przejete-123"));
        Assert.Equal(op.Id, (await accounts.LoginAsync("ochrona", "Operator-123", false)).Id);
    }

    [Fact]
    public async Task Delete_OnlyByAdministratorAndNeverTheProtectedOne()
    {
        var (accounts, admin) = await ConfiguredAdminAsync();
        var op = (await _users.FindByLoginAsync("ochrona"))!;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.DeleteAsync(op.Id, admin.Id));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accounts.DeleteAsync(admin.Id, admin.Id));
        await accounts.DeleteAsync(admin.Id, op.Id);
        Assert.Null(await _users.FindByLoginAsync("ochrona"));
    }

    [Fact]
    public async Task MailSettings_KeepPasswordOutOfTheRow()
    {
        var store = new SqliteMailSettingsStore(_factory, _credentials);
        Assert.False((await store.LoadAsync()).IsConfigured);
        await store.SaveAsync(new MailSettings { Host = "smtp.example.test", FromAddress = "a@example.test", Password = "tajne" });
        using var conn = _factory.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_settings WHERE key='smtp'";
        Assert.DoesNotContain("tajne", (string)cmd.ExecuteScalar()!);
        var loaded = await store.LoadAsync();
        Assert.True(loaded.IsConfigured);
        Assert.Equal("tajne", loaded.Password);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SmtpMailSender(store).SendAsync("bez-malpy", "s", "b"));
    }

    [Fact]
    public async Task CredentialStoreAndAuditLog_RoundTrip()
    {
        _credentials.Save("nvr:1", "hasło");
        Assert.Equal("hasło", new ProtectedCredentialStore(Path.Combine(_folder, "cred")).Load("nvr:1"));
        var secret = Directory.GetFiles(Path.Combine(_folder, "cred"), "*.dpapi").Single();
        Assert.DoesNotContain("hasło", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(secret)));
        // The same user's store in another folder has its own key, so a copied file does not open there.
        var elsewhere = Directory.CreateDirectory(Path.Combine(_folder, "elsewhere")).FullName;
        File.Copy(secret, Path.Combine(elsewhere, Path.GetFileName(secret)));
        string? Copied() { try { return new ProtectedCredentialStore(elsewhere).Load("nvr:1"); } catch (System.Security.Cryptography.CryptographicException) { return null; } }
        Assert.NotEqual("hasło", Copied());
        _credentials.Delete("nvr:1");
        Assert.Null(_credentials.Load("nvr:1"));
        var audit = new SqliteAuditLog(_factory);
        await audit.WriteAsync("admin", "login", "ok");
        await audit.WriteAsync("admin", "export", "kamera 1");
        Assert.Equal(["export", "login"], (await audit.RecentAsync()).Select(e => e.Action));
        Assert.Single(await audit.RecentAsync(1));
    }
}
