/*
 * Wraps the SQLite device repository for the current session. Reads return only the devices that
 * DeviceAccess allows for the session user, while saves and deletes require an authenticated
 * session with configuration rights.
 */
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Security;
using IxveLia.CCTV.Storage;

namespace EvteVik.Desktop.Services;

public sealed class SessionDeviceRepository(SqliteDeviceRepository inner, AppSession session) : IDeviceRepository
{
    public async Task<IReadOnlyList<NvrDevice>> GetAllAsync(CancellationToken ct = default)
        => (await inner.GetAllAsync(ct)).Where(d => DeviceAccess.Allows(session.User, d)).ToArray();
    public async Task<NvrDevice?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var d = await inner.GetAsync(id, ct);
        // A device the user may not access is returned as null, exactly like a missing one.
        return d is not null && DeviceAccess.Allows(session.User, d) ? d : null;
    }
    void RequireAdmin()
    {
        // The check runs before delegating, so a refused write throws without reaching the inner
        // store.
        if (!session.IsAuthenticated || !session.CanConfigure)
            throw new UnauthorizedAccessException("Wymagany administrator aplikacji.");
    }
    public Task SaveAsync(NvrDevice d, CancellationToken ct = default) { RequireAdmin(); return inner.SaveAsync(d, ct); }
    public Task DeleteAsync(Guid id, CancellationToken ct = default) { RequireAdmin(); return inner.DeleteAsync(id, ct); }
}
