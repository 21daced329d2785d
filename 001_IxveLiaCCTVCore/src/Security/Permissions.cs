/*
 * Maps roles to rights: live view is open to every role, while archive, export, configuration,
 * user management and password viewing need Administrator.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Security;

public static class Permissions
{
    public static bool CanLiveView(UserRole role) => true;
    public static bool CanArchive(UserRole role) => role == UserRole.Administrator;
    public static bool CanExport(UserRole role) => role == UserRole.Administrator;
    public static bool CanConfigure(UserRole role) => role == UserRole.Administrator;
    public static bool CanManageUsers(UserRole role) => role == UserRole.Administrator;
    public static bool CanViewPasswords(UserRole role) => role == UserRole.Administrator;
}
