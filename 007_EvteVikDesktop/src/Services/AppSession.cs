using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Security;

namespace EvteVik.Desktop.Services;

public sealed class AppSession
{
    public AppUser? User { get; private set; }
    public bool IsAuthenticated => User is not null;
    /// <summary>
    /// With no signed-in user the role falls back to Operator, so the permission checks below still
    /// get a role.
    /// </summary>
    public UserRole Role => User?.Role ?? UserRole.Operator;
    public string Login => User?.Login ?? "";
    public bool CanArchive => Permissions.CanArchive(Role);
    public bool CanExport => Permissions.CanExport(Role);
    public bool CanConfigure => Permissions.CanConfigure(Role);
    public bool CanManageUsers => Permissions.CanManageUsers(Role);
    public void SignIn(AppUser user) { User = user; }
    public void SignOut() { User = null; }
}
