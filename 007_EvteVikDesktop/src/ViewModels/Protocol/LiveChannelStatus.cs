using IxveLia.HikProtocol;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>
/// Stan poczatkowy kafla, ZANIM poleci pierwszy JPEG. Slot, dla ktorego NVR
/// zwraca <b>Online=false</b>, RemoteChannel=0 i status odczytu nazwy 7, jest
/// nieaktywnym slotem, a nie kamera bez obrazu. Ten modul rozroznia te stany.
/// </summary>
public static class LiveChannelStatus
{
    public static string Initial(HikChannel c)
    {
        // Online=true wins before any slot check, so a channel reported online is never shown as
        // inactive, whatever its RemoteChannel or name status.
        if (c.Online == true) return "Oczekiwanie na obraz";
        if (IsInactiveSlot(c)) return "Nieaktywny slot wg NVR";
        // Reached only when the inactive-slot triple does not fully match, so Online=false alone
        // means offline; a null Online falls through to unknown.
        if (c.Online == false) return "Offline wg NVR";
        return "Status nieznany";
    }

    /// <summary>Czy slot jest nieaktywny wg NVR: Online=false, RemoteChannel=0
    /// i status odczytu nazwy rowny 7.</summary>
    public static bool IsInactiveSlot(HikChannel c)
        => c.Online == false && c.RemoteChannel == 0 && c.NameDeviceStatus == 7;

    /// <summary>
    /// A null name read status prints "OK" and other values print in hex, so a status of 7 shows as
    /// 0x7; a null remote channel prints "nieznany".
    /// </summary>
    public static string Evidence(HikChannel c)
        => $"Kanał NVR {c.NvrChannel} · Online={c.Online} · kanał zdalny={c.RemoteChannel?.ToString() ?? "nieznany"} · status odczytu nazwy={(c.NameDeviceStatus is uint s ? $"0x{s:X}" : "OK")}";
}
