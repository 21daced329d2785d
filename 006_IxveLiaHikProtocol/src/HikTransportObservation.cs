using System.IO;

namespace IxveLia.HikProtocol;

/// <summary>
///   One observed read from a stream, described only by its arrival time, its
///   origin and its length. Nothing here looks inside the data.
/// </summary>
/// <param name="Utc">
///   The wall-clock moment the data arrived.
/// </param>
/// <param name="FromRemote">
///   Whether the data came from the camera rather than from this process.
/// </param>
/// <param name="Length">
///   How many bytes that single read returned.
/// </param>
public sealed record ObservedChunk(DateTimeOffset Utc, bool FromRemote, int Length);

/// <summary>
///   Taking stock of a session exactly the way an outsider can see it: how much
///   data moved, in what sizes, and when. Nothing in this file looks inside the
///   session's encrypted payload and nothing in this file decrypts it.
/// </summary>
public static class HikTransportObservation
{
    //
    // Reads data off the stream as it comes, with no regard for what it means,
    // and reports each read as an ObservedChunk.
    //
    // Reads stop once `idleTimeout` has elapsed since the start and after
    // `maxBytes` in total, whichever comes first. That is the observation
    // ending, not an error.
    //
    /// <summary>
    ///   Reads whatever the stream produces, making no attempt to decrypt,
    ///   reassemble or otherwise interpret it, and returns one entry per
    ///   underlying read with the moment it was read and the number of bytes it
    ///   returned.
    /// </summary>
    /// <param name="stream">
    ///   An open <see cref="Stream"/>. This never writes to it.
    /// </param>
    /// <param name="idleTimeout">
    ///   How long reading may run, counted from the start of the call, before
    ///   the read stops and whatever has been read so far is returned.
    /// </param>
    /// <param name="maxBytes">
    ///   How many bytes to read in total before stopping, counted across every
    ///   underlying read. Whatever is already on the wire at that point is left
    ///   unread; nothing is asked for after this is reached.
    /// </param>
    /// <param name="ct">
    ///   Cancels the read. A cancellation through this token propagates to the
    ///   caller as an <see cref="OperationCanceledException"/>.
    /// </param>
    /// <returns>
    ///   Every read made, in arrival order, stopped early cleanly if the
    ///   timeout or the byte limit is reached, or the stream ends.
    /// </returns>
    public static async Task<IReadOnlyList<ObservedChunk>> ReadOpaqueAsync(
        Stream stream, TimeSpan idleTimeout, int maxBytes, CancellationToken ct = default)
    {
        List<ObservedChunk> chunks = [];
        // The 4096 size only caps a single read; a larger burst on the wire shows up as several
        // chunks.
        byte[] buffer = new byte[4096];
        int total = 0;

        using CancellationTokenSource idle = new();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token);
        // The timer starts only here, so the limit runs from the start of the call and is not
        // reset by each read that arrives; a steady trickle still ends when it expires.
        idle.CancelAfter(idleTimeout);
        try
        {
            while (total < maxBytes && !linked.IsCancellationRequested)
            {
                // Size each read to what is left of the budget rather than
                // always asking for the full buffer, so the limit is exact
                // rather than only checked between full-sized reads.
                int want = Math.Min(buffer.Length, maxBytes - total);
                // A cancelled ReadAsync throws rather than returning zero, so the catch below is
                // what ends the loop on timeout; n == 0 means only end of stream.
                int n = await stream.ReadAsync(buffer.AsMemory(0, want), linked.Token);
                if (n == 0)
                    break; // clean EOF - the camera ended the session.

                // total never passes maxBytes, because want caps each read at what is left of the
                // budget.
                total += n;
                // The timestamp is taken after the read completes, so it records when this process
                // saw the bytes, which may be later than when they reached the host.
                chunks.Add(new ObservedChunk(DateTimeOffset.UtcNow, FromRemote: true, Length: n));
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout expired. A cancellation of ct itself is not caught
            // here, so it still propagates to the caller.
        }

        // The result may be empty when the stream ends at once, the timeout is zero or already
        // passed, or maxBytes is zero or negative, since the loop then never reads.
        return chunks;
    }
}
