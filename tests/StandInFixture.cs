using IxveLia.HikProtocol;
using NvrStandIn;

namespace IxveLia.Tests;

/// <summary>One stand-in recorder on a free loopback port, shared by the tests that talk to it.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string User = "admin", Password = "Haslo-123";
    public StandInRecorder Recorder { get; private set; } = null!;
    public int HttpPort { get; } = StorageTests.FreePort();

    public Task InitializeAsync() { Recorder = StandInRecorder.Start("127.0.0.1", 0, User, Password, HttpPort); return Task.CompletedTask; }
    public async Task DisposeAsync() => await Recorder.DisposeAsync();

    public async Task<HikNvrClient> ConnectAsync(int streams = 4)
    {
        var client = new HikNvrClient(new HikNvrOptions("127.0.0.1", User) { Port = Recorder.Port, MaximumConcurrentStreams = streams });
        await client.ConnectAsync(Password.AsMemory());
        return client;
    }
}

[CollectionDefinition("recorder")]
public sealed class RecorderCollection : ICollectionFixture<StandInFixture> { }
