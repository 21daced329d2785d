/*
 * Enums for transport kind, stream profile and connection status; each defaults to its first
 * member.
 */
namespace IxveLia.CCTV.Core.Models;

public enum NvrTransportKind
{
    IsapiRtsp,
    Tcp8000
}

public enum StreamProfile
{
    Main,
    Sub
}

public enum ConnectionStatus
{
    Unknown,
    Offline,
    Connecting,
    Online,
    AuthFailed,
    CertificateError,
    Timeout
}
