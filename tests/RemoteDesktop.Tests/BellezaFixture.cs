using Microsoft.AspNetCore.Builder;
using RemoteDesktop.Admin.SessionManagement;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.Configuration;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Stubs.Signaling;

namespace RemoteDesktop.Tests;

/// <summary>
/// One signaling stand-in for the tests that run the two modes' controllers; the controllers reach
/// it through --testserver, as the app does.
/// </summary>
public sealed class BellezaFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    /// <summary>Tests run behind the build's expiry, which the server's clock decides.</summary>
    public static bool Expired => BellezaVersion.IsExpired(DateTimeOffset.UtcNow);

    public async Task InitializeAsync()
    {
        _app = await SignalingServer.StartAsync(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], consentTimeout: TimeSpan.FromSeconds(20));
        BellezaServer.CommandLine = ["--testserver", _app.Urls.First().Replace("http://", "ws://") + "/ws"];
    }

    public async Task DisposeAsync()
    {
        BellezaServer.CommandLine = null;
        await _app.DisposeAsync();
    }
}

[CollectionDefinition("Belleza")]
public sealed class BellezaCollection : ICollectionFixture<BellezaFixture>;

/// <summary>The customer mode's controller as ClientMode builds it, with its files in a folder of its own.</summary>
internal sealed class Customer : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("belleza-").FullName;
    public readonly ClientSessionController C;
    public readonly TaskCompletionSource<(string Id, string Password)> Registered = New<(string, string)>();
    public readonly TaskCompletionSource<ActiveSessionInfo> Activated = New<ActiveSessionInfo>();
    public readonly TaskCompletionSource<ErrorCode> Ended = New<ErrorCode>();
    public readonly TaskCompletionSource<ClientStatus> ExpiredStatus = New<ClientStatus>();
    public int Prompts;

    public Customer(AccessLevel? answer = AccessLevel.FullControl, string? dir = null)
    {
        if (dir is not null) Dir = dir;
        C = new ClientSessionController(ClientSettings.Load(Path.Combine(Dir, "kunde.json")),
            new IdentityStore(Path.Combine(Dir, "identitaet.json")), new PairingStore(Path.Combine(Dir, "kopplung.json")));
        C.ConsentPrompt = (_, _) => { Interlocked.Increment(ref Prompts); return Task.FromResult(answer); };
        C.IdAssigned += (id, pw) => Registered.TrySetResult((id, pw));
        C.SessionActivated += i => Activated.TrySetResult(i);
        C.SessionEnded += r => Ended.TrySetResult(r);
        C.StatusChanged += (s, _) => { if (s == ClientStatus.Expired) ExpiredStatus.TrySetResult(s); };
        C.Start();
    }

    public static TaskCompletionSource<T> New<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Registered ID and password; null when the build has expired (and the client says so).</summary>
    public async Task<(string Id, string Password)?> RegisterAsync()
    {
        if (BellezaFixture.Expired)
        {
            Assert.Equal(ClientStatus.Expired, await ExpiredStatus.Task.WaitAsync(TimeSpan.FromSeconds(20)));
            return null;
        }
        return await Registered.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public ValueTask DisposeAsync() => C.DisposeAsync();
}

/// <summary>The support mode's controller as AdminMode builds it.</summary>
internal sealed class Supporter : IAsyncDisposable
{
    public readonly AdminSessionController A;
    public readonly List<(AdminStatus Status, string? Key)> Statuses = [];

    public Supporter()
    {
        A = new AdminSessionController(new AdminSettings(),
            new IdentityStore(Path.Combine(Directory.CreateTempSubdirectory("belleza-").FullName, "identitaet.json")));
        A.StatusChanged += (s, k) => { lock (Statuses) Statuses.Add((s, k)); };
    }

    /// <summary>Waits for a status with this message key.</summary>
    public async Task WaitFor(AdminStatus status, string key)
    {
        for (var i = 0; i < 200; i++)
        {
            lock (Statuses) if (Statuses.Contains((status, key))) return;
            await Task.Delay(50);
        }
        lock (Statuses) Assert.Fail($"no {status}/{key}; saw {string.Join(", ", Statuses)}");
    }

    public ValueTask DisposeAsync() => A.DisposeAsync();
}
