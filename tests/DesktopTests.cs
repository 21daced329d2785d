using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using EvteVik.Desktop.Services;
using EvteVik.Desktop.Services.Licensing;
using EvteVik.Desktop.ViewModels.Protocol;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Storage;
using IxveLia.HikProtocol;

namespace IxveLia.Tests;

/// <summary>
/// xUnit shares one StandInFixture, passed in through the primary constructor, across the
/// "recorder" collection and runs that collection's tests one at a time.
/// </summary>
[Collection("recorder")]
public class DesktopTests(StandInFixture nvr)
{
    [Fact]
    public void CameraNavigator_StepsByWholeNotchesAndWraps()
    {
        // The duplicate "b" is collapsed, leaving three cameras, with "a" first.
        var navigator = new CameraNavigator(["a", "b", "c", "b"], "a");
        Assert.Equal("1/3", navigator.Position);
        // A 60-unit delta is half a notch and does nothing. The next 60 completes a notch and
        // moves backwards from "a", wrapping round to "c".
        Assert.Null(navigator.Wheel(60));
        Assert.Equal("c", navigator.Wheel(60));
        // A negative notch moves forwards from "c" and wraps to "a". 480 is four notches back: a,
        // c, b, a, c.
        Assert.Equal("a", navigator.Wheel(-120));
        Assert.Equal("c", navigator.Wheel(480));
        Assert.Throws<ArgumentException>(() => new CameraNavigator(["a"], "x"));
        // With a single camera there is nothing to switch to, so a full notch returns null.
        Assert.Null(new CameraNavigator(["a"], "a").Wheel(120));
    }

    [Fact]
    public void DigitalZoomAndPan_StayInTheirLimits()
    {
        var zoom = new DigitalZoom();
        // A negative step cannot take the factor below 1, and 40 large steps stop at 8.
        zoom.Step(-5);
        Assert.Equal(1, zoom.Factor);
        for (var i = 0; i < 40; i++) zoom.Step(100);
        Assert.Equal(8, zoom.Factor);
        zoom.Reset();
        Assert.Equal(1, zoom.Factor);
        var pan = new DigitalPan();
        // The last two arguments are the horizontal and vertical limits, so ±500 clamps to 400 and
        // -100.
        pan.Move(500, -500, 400, 100);
        Assert.Equal((400, -100), (pan.X, pan.Y));
        // Moves add to the clamped position: 400-50 = 350 and -100+30 = -70.
        pan.Move(-50, 30, 400, 100);
        Assert.Equal((350, -70), (pan.X, pan.Y));
        pan.Reset();
        Assert.Equal((0, 0), (pan.X, pan.Y));
    }

    [Fact]
    public void LivePagePlan_KeepsPinnedOnEveryPageAndClampsThePage()
    {
        string[] all = ["p1", "a", "p2", "b", "c", "d", "e"];
        // With 4 tiles and 2 pinned cameras, 2 slots remain for the 5 others, giving 3 pages.
        // Zero-based page 1 holds the pinned pair plus "c" and "d".
        var page = LivePagePlan<string>.Create(all, 4, 1, c => c.StartsWith('p'));
        Assert.Equal((1, 3), (page.Index, page.Count));
        Assert.Equal(["p1", "p2", "c", "d"], page.Cameras);
        // A page index past the end is clamped to the last page, 2.
        Assert.Equal(2, LivePagePlan<string>.Create(all, 4, 9, c => c.StartsWith('p')).Index);
        // When the pins fill all tiles there is still one page.
        Assert.Equal(1, LivePagePlan<string>.Create(all, 2, 0, c => c.StartsWith('p')).Count);
        // A page size of 0 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => LivePagePlan<string>.Create(all, 0, 0, _ => false));
    }

    [Fact]
    public async Task LiveStartupGate_LimitsAndSpacesStarts()
    {
        // One start may run at a time, with 200 ms spacing between starts.
        var gate = new LiveStartupGate(1, TimeSpan.FromMilliseconds(200));
        var first = await gate.EnterAsync(CancellationToken.None);
        var second = gate.EnterAsync(CancellationToken.None);
        await Task.Delay(50);
        Assert.False(second.IsCompleted);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The second Dispose must not release a second slot.
        first.Dispose(); first.Dispose();
        (await second).Dispose();
        // The waiter enters no sooner than the spacing allows. The bound is 100 ms rather than 200
        // ms to leave room for timer slack.
        Assert.True(watch.ElapsedMilliseconds >= 100);
        using var cancel = new CancellationTokenSource(50);
        var held = await gate.EnterAsync(CancellationToken.None);
        // While the slot is held, a token that cancels after 50 ms ends the wait with a
        // cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.EnterAsync(cancel.Token));
        held.Dispose();
        // Items are grouped by their first character and taken in turn from each group.
        Assert.Equal(["A1", "B1", "A2"], LiveStartupGate.Interleave(["A1", "A2", "B1"], s => s[0]));
    }

    /// <summary>
    /// Test stream source: Yield makes the iterator truly asynchronous. A Main request with a
    /// refusal status throws that status, and any other request yields one frame whose single byte
    /// is the stream kind.
    /// </summary>
    static async IAsyncEnumerable<byte[]> Frames(HikStreamKind kind, uint? refuseMainWith)
    {
        await Task.Yield();
        if (kind == HikStreamKind.Main && refuseMainWith is { } status) throw new HikCommandException(0x30000, status, "response.status", "live-TCP");
        yield return [(byte)kind];
    }

    [Fact]
    public async Task LiveStreamPolicy_FallsBackToTheSubStreamOnStatus57()
    {
        var policy = new LiveStreamPolicy();
        var chosen = new List<(HikStreamKind, bool)>();
        var frames = new List<byte[]>();
        // The callback receives each chosen kind and a flag that is true when the policy fell
        // back.
        await foreach (var f in policy.ReadAsync(k => Frames(k, 57), HikStreamKind.Main, (k, d) => chosen.Add((k, d)))) frames.Add(f);
        Assert.Equal([(HikStreamKind.Main, false), (HikStreamKind.Sub, true)], chosen);
        Assert.Equal((byte)HikStreamKind.Sub, frames.Single()[0]);
        // After status 57 the policy remembers the fallback in MainOnly.
        Assert.True(policy.MainOnly);
        chosen.Clear();
        await foreach (var _ in policy.ReadAsync(k => Frames(k, null), HikStreamKind.Main, (k, d) => chosen.Add((k, d)))) { }
        // A later read goes straight to Sub and does not try Main again.
        Assert.Equal([(HikStreamKind.Sub, true)], chosen);
        // Status 23 does not trigger a fallback, and the exception propagates.
        await Assert.ThrowsAsync<HikCommandException>(async () => { await foreach (var _ in new LiveStreamPolicy().ReadAsync(k => Frames(k, 23), HikStreamKind.Main, (_, _) => { })) { } });
    }

    [Fact]
    public async Task DeferredClose_CleansUpOnceAndClosesEvenAfterAnError()
    {
        var close = new DeferredClose();
        var (cleanups, closes) = (0, 0);
        Exception? reported = null;
        var gate = new TaskCompletionSource();
        Task Cleanup() { cleanups++; return gate.Task; }
        // The second delegate stands in for a dispatcher by running the action inline. Both
        // requests arrive while cleanup is still pending.
        var first = close.RequestAsync(Cleanup, a => a(), () => closes++, e => reported = e);
        var second = close.RequestAsync(Cleanup, a => a(), () => closes++, e => reported = e);
        // Closing stays blocked until cleanup settles.
        Assert.False(close.AllowClose);
        gate.SetException(new IOException("x"));
        await first; await second;
        // A failed cleanup runs once, is reported, and the window still closes exactly once.
        Assert.Equal((1, 1, true), (cleanups, closes, close.AllowClose));
        Assert.IsType<IOException>(reported);
    }

    [Fact]
    public void LiveChannelStatus_TellsInactiveSlotsFromOfflineCameras()
    {
        // Builds channel 33 from the three fields the status text depends on: the online flag, the
        // remote value and the name-read status.
        HikChannel Channel(bool? online, uint? remote, uint? nameStatus) => new(33, 1, null, "Digital", online, null, null, remote, null, null) { NameDeviceStatus = nameStatus };
        // Online means waiting for video. Offline with remote value 0 counts as an inactive slot,
        // offline with value 2 as an offline camera, and all-null fields as unknown.
        Assert.Equal("Oczekiwanie na obraz", LiveChannelStatus.Initial(Channel(true, 0, 7)));
        Assert.Equal("Nieaktywny slot wg NVR", LiveChannelStatus.Initial(Channel(false, 0, 7)));
        Assert.Equal("Offline wg NVR", LiveChannelStatus.Initial(Channel(false, 2, 7)));
        Assert.Equal("Status nieznany", LiveChannelStatus.Initial(Channel(null, null, null)));
        // The evidence line writes the name-read status in hexadecimal.
        Assert.Equal("Kanał NVR 33 · Online=False · kanał zdalny=0 · status odczytu nazwy=0x7", LiveChannelStatus.Evidence(Channel(false, 0, 7)));
    }

    /// <summary>
    /// Audio sink that records each write, can be set to throw on write and records disposal.
    /// </summary>
    sealed class TestOutput : IAudioOutput
    {
        public List<byte[]> Written { get; } = [];
        public bool Fail, Disposed;
        public void Write(byte[] pcm) { if (Fail) throw new IOException(); Written.Add(pcm); }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void FocusAudio_PlaysOnlyTheSelectedCameraWhileItSendsAudio()
    {
        var output = new TestOutput();
        long now = 0;
        // The output factory and clock are injected, so the test controls time through now.
        using var audio = new FocusAudio(() => output, () => now);
        var frame = new HikAudioFrame("G.711 μ-law", 8000, 1, new byte[320]);
        // Frames pushed before any camera is selected, or from another camera, do not make audio
        // available, so Enable returns false.
        audio.Push("cam1", frame);
        Assert.False(audio.Enable(true));
        audio.Select("cam1");
        audio.Push("cam2", frame);
        // A frame with a different sample rate leaves audio unavailable. A later 8000 Hz frame
        // makes it available again.
        audio.Push("cam1", frame with { SampleRate = 16000 });
        Assert.False(audio.State.Available);
        audio.Push("cam1", frame);
        Assert.True(audio.Enable(true));
        audio.Push("cam1", frame);
        Assert.Single(output.Written);
        // Moving the clock to 3500 without new frames makes audio unavailable and disabled and
        // disposes the output.
        now = 3500;
        Assert.Equal((false, false), (audio.State.Available, audio.State.Enabled));
        Assert.True(output.Disposed);
        audio.Push("cam1", frame);
        audio.Enable(true);
        output.Fail = true;
        // A write that throws turns audio off and records the error in State.
        audio.Push("cam1", frame);
        Assert.False(audio.State.Enabled);
        Assert.NotNull(audio.State.Error);
    }

    [Fact]
    public void PreferenceStore_RoundTripsAndRefusesAnInvalidImport()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("cctv-view-").FullName, "view.json");
        var store = new LivePreferenceStore(path);
        // Loading a file that does not exist yet gives defaults, with ViewMode "Recorder".
        Assert.Equal("Recorder", store.Load().ViewMode);
        var device = Guid.NewGuid();
        var preferences = new LivePreferences { Layout = "4+1", Language = "en", Order = ["b", "a"], Pinned = ["a"] };
        preferences.Recorders[device] = new RecorderPreference { Visible = false, Channels = { [34] = false } };
        preferences.CustomPages.Add(new LiveCustomPage { Name = "Hala", Cameras = [LivePreferences.ChannelKey(device, 33)] });
        store.Save(preferences);
        var loaded = store.Load();
        Assert.Equal(("4+1", "en", "Hala"), (loaded.Layout, loaded.Language, loaded.CustomPages[0].Name));
        // Only channel 34, switched off explicitly, reads as unselected. Other channels and
        // unknown devices default to selected.
        Assert.False(loaded.IsSelected(device, 34));
        Assert.True(loaded.IsSelected(device, 33) && loaded.IsSelected(Guid.NewGuid(), 1));
        Assert.False(loaded.Recorders[device].Visible);
        // Malformed JSON throws, a literal null and an unsupported language throw
        // InvalidDataException, so a bad import is refused instead of loaded.
        Assert.ThrowsAny<Exception>(() => LivePreferenceStore.Parse("{ nie json"));
        Assert.Throws<InvalidDataException>(() => LivePreferenceStore.Parse("null"));
        Assert.Throws<InvalidDataException>(() => LivePreferenceStore.Parse("""{"Language":"de"}"""));
    }

    [Fact]
    public async Task ProtocolLiveConnection_ReadsJpegFramesOfAChannel()
    {
        await using var connection = new ProtocolLiveConnection(new NvrDevice { Host = "127.0.0.1", SdkPort = nvr.Recorder.Port, Username = StandInFixture.User });
        var opened = new List<int>();
        var audio = 0;
        connection.SetOpenedObserver(opened.Add);
        connection.SetAudioObserver((_, _) => Interlocked.Increment(ref audio));
        await connection.ConnectAsync(StandInFixture.Password.ToCharArray(), CancellationToken.None);
        Assert.Equal(4, (await connection.GetChannelsAsync(CancellationToken.None)).Count);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var frames = 0;
        // Reads sub-stream JPEG frames of channel 34 under a 20-second limit and stops after two.
        await foreach (var jpeg in connection.ReadJpegsAsync(34, HikStreamKind.Sub, stop.Token))
        {
            Assert.Equal(640, MediaTests.JpegWidth(jpeg));
            if (++frames == 2) break;
        }
        // The opened observer reports channel 34 exactly once, and audio frames arrive alongside
        // the video.
        Assert.Equal([34], opened);
        Assert.True(audio > 0);
    }

    [Fact]
    public void ArchiveTimes_AreBuiltFromTheRecorderClock()
    {
        // Only the date is taken from the first argument, so its 22:00 is dropped. The trimmed
        // time text supplies the hours.
        Assert.Equal(new DateTime(2024, 3, 1, 13, 7, 5), DesktopTime.Build(new DateTime(2024, 3, 1, 22, 0, 0), " 13:07:05 ").Value);
        // HH:mm is accepted with seconds set to zero. An hour of 25 or a dot separator throws
        // FormatException.
        Assert.Equal(new DateTime(2024, 3, 1, 13, 7, 0), DesktopTime.Build(new DateTime(2024, 3, 1), "13:07").Value);
        Assert.Throws<FormatException>(() => DesktopTime.Build(DateTime.Today, "25:00:00"));
        Assert.Throws<FormatException>(() => DesktopTime.Build(DateTime.Today, "13.07"));
        // The rejection status is shown in uppercase hexadecimal.
        Assert.Equal("Sesja odrzucona przez rejestrator (0x1E)", LiveFailure.Describe(new HikCommandException(0x30000, 0x1E, "p", "v")));
    }

    /// <summary>
    /// Free port with nothing listening, so every licence server call fails.
    /// </summary>
    static HttpClient NoServer() => new() { BaseAddress = new Uri($"http://127.0.0.1:{StorageTests.FreePort()}/") };

    /// <summary>An installation the service created itself, then marked registered, as RegisterAsync would.</summary>
    static (ProtectedCredentialStore Store, string PublicKey) Registered()
    {
        var store = new ProtectedCredentialStore(Directory.CreateTempSubdirectory("cctv-licence-").FullName);
        // Constructing the service writes an installation identity, including a private key, into
        // the store.
        _ = new LicenseService(store, "", "machine-1", NoServer());
        var identity = JsonSerializer.Deserialize<Dictionary<string, string?>>(store.Load("license:installation-v1")!)!;
        // Filling in Email and DeviceId marks the installation as registered.
        identity["Email"] = "biuro@example.test"; identity["DeviceId"] = Guid.NewGuid().ToString();
        store.Save("license:installation-v1", JsonSerializer.Serialize(identity));
        using var key = RSA.Create();
        key.ImportFromPem(identity["PrivateKey"]);
        // The public key is derived from the installation's own private key.
        return (store, key.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public async Task Licence_RefusesUnregisteredUnreachableAndForged()
    {
        var fresh = new ProtectedCredentialStore(Directory.CreateTempSubdirectory("cctv-licence-").FullName);
        var unregistered = await new LicenseService(fresh, "", "machine-1", NoServer()).CheckAsync();
        // An installation that was never registered is refused as unregistered.
        Assert.Equal((false, "unregistered"), (unregistered.Allowed, unregistered.Status));

        var (store, publicKey) = Registered();
        var offline = await new LicenseService(store, publicKey, "machine-1", NoServer()).CheckAsync();
        // A registered installation with no stored lease and no reachable server is refused as
        // offline_expired.
        Assert.Equal((false, "offline_expired"), (offline.Allowed, offline.Status));

        var claims = LicenseVerifier.Encode(JsonSerializer.SerializeToUtf8Bytes(new { machineId = "machine-1", expiresAt = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), nextCheckAt = 1 }));
        // The claims are valid and unexpired but the signature is random bytes, so only signature
        // checking can refuse this lease.
        var forged = new LicenseEnvelope("RS256", claims, LicenseVerifier.Encode(RandomNumberGenerator.GetBytes(256)));
        store.Save("license:lease-v1", JsonSerializer.Serialize(new { Envelope = forged, LastObservedUtc = DateTimeOffset.UtcNow }));
        var result = await new LicenseService(store, publicKey, "machine-1", NoServer()).CheckAsync();
        Assert.False(result.Allowed);
        // Verification rejects the random signature with CryptographicException. With the
        // algorithm set to "none" it throws InvalidDataException.
        Assert.Throws<CryptographicException>(() => LicenseVerifier.Verify(forged, publicKey, "machine-1", "", "", "", DateTimeOffset.UtcNow, null));
        Assert.Throws<InvalidDataException>(() => LicenseVerifier.Verify(forged with { Algorithm = "none" }, publicKey, "machine-1", "", "", "", DateTimeOffset.UtcNow, null));
    }

    [Fact]
    public void HardwareIdentity_HashIgnoresCaseAndSpacesButNotFieldBoundaries()
    {
        var hash = HardwareIdentity.Hash("abc-1", " board ", "guid");
        // The hash is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", hash);
        // Case and surrounding spaces in each field do not change the hash.
        Assert.Equal(hash, HardwareIdentity.Hash("ABC-1", "BOARD", " GUID "));
        // Moving text across a field boundary changes the hash, so "abc-1"+"board" differs from
        // "abc-1board"+"".
        Assert.NotEqual(hash, HardwareIdentity.Hash("abc-1board", "", "guid"));
    }
}
