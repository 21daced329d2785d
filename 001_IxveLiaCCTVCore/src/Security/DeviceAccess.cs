/*
 * Decides whether a user may see a device: null or disabled users get nothing, administrators get
 * every device, and others need AllUsersAccess or their id in the list.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Security;

public static class DeviceAccess
{
    public static bool Allows(AppUser? user, NvrDevice device)
    {
        if (user is null || !user.IsEnabled)
            return false;
        if (user.Role == UserRole.Administrator)
            return true;
        return device.AllUsersAccess || device.AllowedUserIds.Contains(user.Id);
    }
}
