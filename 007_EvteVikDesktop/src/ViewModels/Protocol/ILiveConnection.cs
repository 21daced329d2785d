using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.ViewModels.Protocol;

/// <summary>
/// Polaczenie z NVR otwarte RAZ na caly czas trwania widoku podgladu na zywo, z N
/// wywolaniami <see cref="ReadJpegsAsync"/>.
/// </summary>
public interface ILiveConnection : IAsyncDisposable
{
    /// <summary>
    /// The password is passed as a char array rather than a string, so callers keep the buffer and
    /// decide when to clear it.
    /// </summary>
    Task ConnectAsync(char[] password, CancellationToken ct);
    Task<IReadOnlyList<HikChannel>> GetChannelsAsync(CancellationToken ct);

    /// <summary>Kazda zyje do <paramref name="ct"/>; zwraca kolejne ramki JPEG
    /// kanalu <paramref name="channel"/> w strumieniu <paramref name="kind"/>.</summary>
    IAsyncEnumerable<byte[]> ReadJpegsAsync(int channel, HikStreamKind kind, CancellationToken ct);

    /// <summary>Zgloszenie obserwatora natezenia ruchu (kbit/s) per kanal NVR
    /// podgladu na zywo. Domyslnie nic nie robi.</summary>
    void SetTrafficObserver(Action<int, double> observer) { }

    /// <summary>Zgloszenie obserwatora otwartych kanalow. Domyslnie nic nie robi.</summary>
    void SetOpenedObserver(Action<int>? observer) { }

    /// <summary>Zgloszenie obserwatora odebranych ramek dzwieku. Domyslnie nic nie robi.</summary>
    void SetAudioObserver(Action<int, global::IxveLia.HikProtocol.HikAudioFrame>? observer) { }
}
