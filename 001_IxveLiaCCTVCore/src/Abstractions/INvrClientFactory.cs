/*
 * Lets callers look through registered providers, each tagged with an NvrTransportKind and an
 * IsAvailable flag, and create a client from a device and its password.
 */
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Core.Abstractions;

public interface INvrClientFactory
{
    INvrClient Create(NvrDevice device, string password);
    IReadOnlyList<INvrProvider> Providers { get; }
}

public interface INvrProvider
{
    string Id { get; }
    string DisplayName { get; }
    NvrTransportKind Kind { get; }
    bool IsAvailable { get; }
    INvrClient Create(NvrDevice device, string password);
}
