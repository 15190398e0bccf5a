namespace RemoteDesktop.Shared.Security;

/// <summary>
/// Persists the local device identity
/// </summary>
public interface IDeviceIdentityStore
{
    /// <summary>
    /// Load the stored device identity, creating one if none exists
    /// </summary>
    DeviceIdentity LoadOrCreate();
}
