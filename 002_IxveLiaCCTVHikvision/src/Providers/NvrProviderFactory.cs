/*
 * Picks a device's client by matching its TransportKind against the registered providers in
 * registration order. The first provider of that kind wins, and a kind with no provider throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveLia.CCTV.Core.Abstractions;
using IxveLia.CCTV.Core.Models;

namespace IxveLia.CCTV.Hikvision.Providers;

public sealed class NvrProviderFactory : INvrClientFactory
{
    public IReadOnlyList<INvrProvider> Providers { get; }

    public NvrProviderFactory(IEnumerable<INvrProvider> providers)
    {
        Providers = providers.ToList();
    }

    public INvrClient Create(NvrDevice device, string? password)
    {
        // IsAvailable is not checked here, so an unavailable provider of the matching kind is
        // still asked to create the client.
        var provider = Providers.FirstOrDefault(p => p.Kind == device.TransportKind)
            ?? throw new InvalidOperationException(
                $"Brak providera dla {device.TransportKind}.");
        return provider.Create(device, password);
    }
}
