/*
 * Plugs the ISAPI + RTSP transport into the provider list. It always reports itself available and
 * builds a HikvisionNvrClient for each device, giving it a typed logger only when a logger factory
 * was supplied.
 */
using Microsoft.Extensions.Logging;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Hikvision.Providers;

/// <summary>ISAPI + RTSP — Hikvision.</summary>
public sealed class IsapiRtspProvider : INvrProvider
{
    private readonly ILoggerFactory? _logs;

    public IsapiRtspProvider(ILoggerFactory? logs = null)
    {
        _logs = logs;
    }

    public string Id => "isapi-rtsp";
    public string DisplayName => "ISAPI + RTSP";
    public NvrTransportKind Kind => NvrTransportKind.IsapiRtsp;
    public bool IsAvailable => true;

    public INvrClient? Create(NvrDevice device, string? password)
    {
        return new HikvisionNvrClient(device, password, _logs?.CreateLogger<HikvisionNvrClient>());
    }
}
