/*
 * Declares the storage, credential, export-queue, audit, mail and hashing contracts the core
 * depends on; repositories, mail and audit go through async methods that accept a cancellation
 * token.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Abstractions;

public interface IDeviceRepository
{
    Task<IReadOnlyList<NvrDevice>> GetAllAsync(CancellationToken ct = default);
    Task<NvrDevice?> GetAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(NvrDevice device, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

public interface IUserRepository
{
    Task<AppUser?> FindByLoginAsync(string login, CancellationToken ct = default);
    Task<IReadOnlyList<AppUser>> GetAllAsync(CancellationToken ct = default);
    Task SaveAsync(AppUser user, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}

/// <summary>
/// Secrets live apart from device records, and NvrDevice.CredentialKey names the entry; Load has a
/// nullable result, so callers must handle a key with no stored secret.
/// </summary>
public interface ICredentialStore
{
    void Save(string key, string secret);
    string? Load(string key);
    void Delete(string key);
}

public interface IExportQueue
{
    IReadOnlyList<ExportJob> Jobs { get; }
    event EventHandler? Changed;
    /// <summary>
    /// EnqueueAsync receives the device, camera and password together with the job. Changed carries
    /// no job data, so subscribers re-read Jobs to see the current state.
    /// </summary>
    Task EnqueueAsync(ExportJob job, NvrDevice device, CameraChannel camera, string password, CancellationToken ct = default);
    void Cancel(Guid jobId);
}

public interface IRecordingExportService
{
    Task DownloadAsync(
        string locator,
        System.IO.Stream destination,
        IProgress<long>? progress,
        CancellationToken ct = default);
}

public interface ILiveViewService
{
    Task<LiveOpenResult> OpenLiveAsync(
        CameraChannel camera,
        StreamProfile profile,
        string password,
        CancellationToken ct = default);
}

public interface IAuditLog
{
    Task WriteAsync(string userLogin, string action, string details, CancellationToken ct = default);
    Task<IReadOnlyList<AuditEntry>> RecentAsync(int take = 200, CancellationToken ct = default);
}

public interface IMailSender
{
    Task SendAsync(string to, string subject, string body, CancellationToken ct = default);
}

public interface IMailSettingsStore
{
    Task<MailSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(MailSettings settings, CancellationToken ct = default);
}

public interface IPasswordHasher
{
    /// <summary>
    /// CreateHash hands back a new hash and its salt through out parameters, and Verify needs both
    /// the stored hash and that same salt to check a password.
    /// </summary>
    void CreateHash(string password, out byte[] hash, out byte[] salt);
    bool Verify(string password, byte[] hash, byte[] salt);
}
