/*
 * Registers the TCP 8000 transport kind without an implementation. It reports itself unavailable,
 * and Create always throws NotSupportedException, so a device set to this kind fails as soon as a
 * client is requested.
 */
using System;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Hikvision.Providers;

/// <summary>Miejsce na osobny moduł poza ISAPI (Hik 8000).</summary>
public sealed class Tcp8000ProviderSlot : INvrProvider
{
    public string Id => "tcp8000";
    public string DisplayName => "TCP 8000 (moduł niezależny — niezaładowany)";
    public NvrTransportKind Kind => NvrTransportKind.Tcp8000;
    public bool IsAvailable => false;

    public INvrClient? Create(NvrDevice device, string? password)
        => throw new NotSupportedException(
            "Provider TCP 8000 nie jest jeszcze dołączony. Użyj ISAPI+RTSP albo dołącz " +
            "IxveLia.HikProtocol.Tcp8000.");
}
