using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Shared.Models;
using RemoteDesktop.Shared.Security;

namespace RemoteDesktop.Tests;

/// <summary>Customer mode: ClientSessionController against the signaling stand-in.</summary>
[Collection("Belleza")]
public sealed class ClientModeTests
{
    [Fact]
    public async Task Register_ShowsIdAndPassword_AndKeepsTheIdOnRestart()
    {
        string dir;
        string id;
        await using (var customer = new Customer())
        {
            dir = customer.Dir;
            if (await customer.RegisterAsync() is not { } reg) return;
            id = reg.Id;
            Assert.True(IdGenerator.IsValid(reg.Id));
            Assert.Equal(customer.C.Password, reg.Password);
            Assert.True(AccessPassword.IsValid(AccessPassword.Normalize(reg.Password)));
        }
        await using var again = new Customer(dir: dir);
        Assert.Equal(id, (await again.RegisterAsync())!.Value.Id);
    }

    [Fact]
    public async Task NewPassword_IsConfirmedAndTheOldOneRefused()
    {
        await using var customer = new Customer();
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;
        var changed = Customer.New<string>();
        customer.C.PasswordChanged += pw => changed.TrySetResult(pw);

        await customer.C.NewPasswordAsync();

        var fresh = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotEqual(reg.Password, fresh);
        Assert.Equal(fresh, customer.C.Password);
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);
        await admin.A.ConnectAsync(reg.Id, reg.Password);
        await admin.WaitFor(AdminStatus.Failed, "error.WrongPassword");
    }

    [Fact]
    public async Task Denied_DeclinesTheRequest()
    {
        await using var customer = new Customer(answer: null);
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);

        await admin.A.ConnectAsync(reg.Id, reg.Password);

        await admin.WaitFor(AdminStatus.Failed, "error.Declined");
        Assert.Equal(1, customer.Prompts);
    }

    [Fact]
    public async Task PairedAdmin_SkipsThePromptWithFullControl_AndTheCustomerEndsIt()
    {
        await using var customer = new Customer(answer: null);
        await using var admin = new Supporter();
        if (await customer.RegisterAsync() is not { } reg) return;
        Assert.True((await admin.A.GoOnlineAsync("Anna")).Ok);
        Assert.Equal(PairResult.Ok, customer.C.Pair(admin.A.OwnId, "Anna"));
        var adminEnded = Customer.New<ErrorCode>();
        admin.A.SessionEnded += r => adminEnded.TrySetResult(r);

        await admin.A.ConnectAsync(reg.Id, reg.Password);

        var info = await customer.Activated.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(AccessLevel.FullControl, info.Access);
        Assert.Equal(0, customer.Prompts);
        // The end is raised after the call returned, on another thread (the banner closes in it).
        var returned = new ManualResetEventSlim();
        var raised = Customer.New<(bool AfterReturn, int Thread)>();
        customer.C.SessionEnded += _ => raised.TrySetResult((returned.Wait(TimeSpan.FromSeconds(5)), Environment.CurrentManagedThreadId));
        var caller = Environment.CurrentManagedThreadId;
        customer.C.EndSessionByCustomer();
        returned.Set();
        // The caller's thread waits here, so it cannot be the one that raises the event.
        Assert.True(SpinWait.SpinUntil(() => raised.Task.IsCompleted, TimeSpan.FromSeconds(10)));
        var (afterReturn, thread) = await raised.Task;
        Assert.True(afterReturn);
        Assert.NotEqual(caller, thread);
        Assert.Equal(ErrorCode.CustomerEnded, await adminEnded.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void PairingAndSettings_PersistClamped()
    {
        var dir = Directory.CreateTempSubdirectory("belleza-").FullName;
        string password;
        {
            var c = new ClientSessionController(ClientSettings.Load(Path.Combine(dir, "kunde.json")),
                new IdentityStore(Path.Combine(dir, "identitaet.json")), new PairingStore(Path.Combine(dir, "kopplung.json")));
            password = c.Password;
            Assert.Equal(PairResult.Ok, c.Pair("abc-234", "Anna"));
            Assert.Equal(PairResult.AlreadyPaired, c.Pair("ABC234", "Anna"));
            var applied = c.ApplySettings(new ClientSettings { MaxFramesPerSecond = 99, JpegQuality = 5, MaxWidth = 100 });
            Assert.Equal((30, 20, 640), (applied.MaxFramesPerSecond, applied.JpegQuality, applied.MaxWidth));
        }
        var settings = ClientSettings.Load(Path.Combine(dir, "kunde.json"));
        var again = new ClientSessionController(settings,
            new IdentityStore(Path.Combine(dir, "identitaet.json")), new PairingStore(Path.Combine(dir, "kopplung.json")));
        Assert.Equal((30, 20, 640), (settings.MaxFramesPerSecond, settings.JpegQuality, settings.MaxWidth));
        Assert.Equal("ABC234", Assert.Single(again.PairedDevices).Id);
        // A paired admin keeps the password it was paired with.
        Assert.Equal(password, again.Password);
        Assert.True(again.Unpair("ABC234"));
        Assert.Empty(new PairingStore(Path.Combine(dir, "kopplung.json")).Load().Devices);
    }
}
