/*
 * Holds the application user and recorder device records, with their role and transport enums.
 * AppUser carries login, password-hash and reset-code state plus display helpers. NvrDevice
 * carries connection settings, discovered details, cameras and the per-user access list that
 * DeviceAccess.Allows reads.
 */
namespace IxveLia.CCTV.Core.Models;

public enum RtspTransport
{
    Tcp,
    Udp
}

public enum UserRole
{
    Operator,
    Administrator
}

public sealed class AppUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Login { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default; this pair matches the hash and salt out parameters of
    /// IPasswordHasher.CreateHash.
    /// </summary>
    public byte[] PasswordHash { get; set; } = [];
    public byte[] PasswordSalt { get; set; } = [];
    public UserRole Role { get; set; } = UserRole.Operator;
    public bool IsEnabled { get; set; } = true;

    public Guid AuthenticationVersion { get; set; } = Guid.NewGuid();

    /// <summary>Nie można usunąć ani zmienić roli / loginu (bootstrap wdrożenia).</summary>
    public bool IsProtectedAdmin { get; set; }

    /// <summary>E-mail na potrzeby wiadomości z systemu (m.in. przypomnienie hasła).</summary>
    public string Email { get; set; } = "";

    public bool SecurityConfigured { get; set; }

    public bool AutoLoginEnabled { get; set; }

    /// <summary>Nieudane próby 6-cyfrowego kodu z e-maila; po przekroczeniu limitu restart przez kod jest zablokowany.</summary>
    public int ResetFailedAttempts { get; set; }

    /// <summary>Czas ostatniego żądania kodu (UTC).</summary>
    public DateTimeOffset? ResetRequestedUtc { get; set; }

    /// <summary>Skrót jednorazowego 6-cyfrowego kodu restartu.</summary>
    public byte[]? PasswordResetHash { get; set; }

    /// <summary>
    /// Together with PasswordResetHash, this matches the untilUtc and storedHash parameters of
    /// OneTimeCode.Matches, which rejects a null or past expiry.
    /// </summary>
    public DateTimeOffset? PasswordResetUntilUtc { get; set; }

    public string EmailLabel => string.IsNullOrWhiteSpace(Email) ? "brak e-maila" : Email;
    public string RoleLabel => Role == UserRole.Administrator ? "Administrator" : "Operator";

    /// <summary>
    /// Falls back from DisplayName to Login and then to a placeholder text, so a record with
    /// neither still shows a title.
    /// </summary>
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? (string.IsNullOrWhiteSpace(Login) ? "Wpis bez loginu (usuń)" : Login)
            : DisplayName;

    /// <summary>
    /// Administrator gets the full-access text and any other role the live-view-only text, in line
    /// with Permissions, where only live view is open to every role.
    /// </summary>
    public string PermissionSummary =>
        Role == UserRole.Administrator
            ? "Pełny dostęp: podgląd, archiwum, eksport, NVR, użytkownicy"
            : "Tylko podgląd na żywo i lista zdarzeń — bez ustawień i eksportu";
}

public sealed class NvrDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// Defaults are HTTP port 80, RTSP port 554 and ValidateTls on. Status starts as Unknown and
    /// TransportKind as IsapiRtsp, the first members of their enums.
    /// </summary>
    public int HttpPort { get; set; } = 80;
    public bool UseHttps { get; set; }
    public int RtspPort { get; set; } = 554;
    public int SdkPort { get; set; } = 8000;
    public string Username { get; set; } = string.Empty;
    /// <summary>Key of the password in the credential store; the device record holds no secret.</summary>
    public string CredentialKey { get; set; } = string.Empty;
    public bool ValidateTls { get; set; } = true;
    public NvrTransportKind TransportKind { get; set; }
    public string? Model { get; set; }
    public string? Firmware { get; set; }
    public string? SerialNumber { get; set; }
    public DeviceCapabilities Capabilities { get; set; } = new();
    public IReadOnlyList<CameraChannel> Cameras { get; set; } = [];
    public ConnectionStatus Status { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// DeviceAccess.Allows reads these for non-administrators: AllUsersAccess opens the device to
    /// every enabled user, and otherwise only ids in AllowedUserIds get in.
    /// </summary>
    public List<Guid> AllowedUserIds { get; set; } = [];
    public bool AllUsersAccess { get; set; }
    public string AdministratorEmail { get; set; } = string.Empty;

    public override string ToString() => string.IsNullOrWhiteSpace(DisplayName) ? Host : DisplayName;
}
