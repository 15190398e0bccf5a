using System.Text.Json;

namespace RemoteDesktop.Shared.Security;

/// <summary>
/// The access password and the paired-device list.
///
/// The first pairing adopts the current password if it is valid; further
/// pairings keep it. Removing the last device clears it together with the list.
/// </summary>
public sealed class DevicePairing
{
    public const int MaxDevices = 20;
    public const int MaxNameLength = 40;

    private readonly List<PairedDevice> _devices = [];

    public IReadOnlyList<PairedDevice> Devices => _devices;
    public bool HasDevices => _devices.Count > 0;

    public string? Password { get; private set; }

    public bool IsPaired(string? id)
    {
        var n = IdGenerator.Normalize(id);
        return IdGenerator.IsValid(n) && _devices.Any(d => d.Id == n);
    }

    /// A paired device needs no consent popup, except for a chat-only request.
    public bool AllowsWithoutConsent(Models.ConsentRequestPayload request) =>
        !request.ChatOnly && IsPaired(request.AdminId);

    /// <summary>
    /// Checks run in this order and the first failure wins, so a duplicate on a full list reports
    /// AlreadyPaired.
    /// </summary>
    public PairResult Add(string? id, string? name, string? ownId, string? currentPassword, DateTimeOffset now)
    {
        var n = IdGenerator.Normalize(id);
        if (!IdGenerator.IsValid(n)) return PairResult.InvalidId;
        if (n == IdGenerator.Normalize(ownId)) return PairResult.OwnId;
        if (_devices.Any(d => d.Id == n)) return PairResult.AlreadyPaired;
        if (_devices.Count >= MaxDevices) return PairResult.TooMany;

        // currentPassword must already be normalized: a dashed password fails IsValid and leaves
        // Password unset.
        _devices.Add(new PairedDevice(n, CleanName(name, n), now));
        // An existing password is kept; only an unset one is taken from the current password.
        Password ??= AccessPassword.IsValid(currentPassword) ? currentPassword : null;
        return PairResult.Ok;
    }

    public bool Remove(string? id)
    {
        var n = IdGenerator.Normalize(id);
        // The password is cleared whenever the list ends up empty, even if this ID wasn't in it.
        var removed = _devices.RemoveAll(d => d.Id == n) > 0;
        if (_devices.Count == 0) Password = null;   // empty list, no password
        return removed;
    }

    /// Sets the password; ignored while there are no devices or when it is not valid.
    public void SetPassword(string? password)
    {
        if (HasDevices && AccessPassword.IsValid(password)) Password = password;
    }

    /// The requester's name, trimmed and capped; the ID itself when blank, so
    /// the list never shows an empty row.
    public static string CleanName(string? name, string id)
    {
        // Control characters go before trimming, and a name cut at 40 is trimmed again so it never
        // ends in whitespace.
        var cleaned = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length > MaxNameLength) cleaned = cleaned[..MaxNameLength].TrimEnd();
        return cleaned.Length > 0 ? cleaned : id;
    }

    /// <summary>
    /// The password is written only together with devices, the same rule Deserialize applies on
    /// load.
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(
        new Data(_devices.ToList(), HasDevices ? Password : null));

    public static DevicePairing Deserialize(ReadOnlySpan<byte> json)
    {
        var pairing = new DevicePairing();
        Data? data;
        // Malformed JSON yields an empty pairing instead of an exception.
        try { data = JsonSerializer.Deserialize<Data>(json); }
        catch (JsonException) { return pairing; }

        // Stored entries are checked again as in Add: invalid IDs, duplicates and anything past 20
        // are dropped, and names are cleaned again.
        foreach (var d in data?.Devices ?? [])
            if (d is not null && IdGenerator.IsValid(d.Id)
                && pairing._devices.Count < MaxDevices
                && !pairing._devices.Any(x => x.Id == d.Id))
                pairing._devices.Add(d with { Name = CleanName(d.Name, d.Id) });

        // IsValid rejects null, so data is non-null when this branch runs.
        if (pairing.HasDevices && AccessPassword.IsValid(data?.Password))
            pairing.Password = data!.Password;
        return pairing;
    }

    private sealed record Data(List<PairedDevice> Devices, string? Password);
}

/// <param name="Id">6-char normalized customer ID.</param>
/// <param name="Name">What the requester called themselves when they paired.</param>
/// <param name="PairedAt">When this device was added.</param>
public sealed record PairedDevice(string Id, string Name, DateTimeOffset PairedAt);
