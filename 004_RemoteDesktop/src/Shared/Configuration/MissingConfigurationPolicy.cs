namespace RemoteDesktop.Shared.Configuration;

/// <summary>
/// Controls what happens when the configured host config file (server.json /
/// viewer.json / agent.json) is missing on startup.
///
/// Dev launch paths pass <see cref="CreateSecureDefaults"/> to materialize a
/// default config. Production launch paths pass <see cref="Fail"/> so the host
/// refuses to start without an operator-provisioned configuration.
/// </summary>
public enum MissingConfigurationPolicy
{
    /// <summary>Host refuses to start and reports the missing config path.</summary>
    Fail,

    /// <summary>Host builds a default configuration and writes it to disk.
    /// Reserved for dev convenience.</summary>
    CreateSecureDefaults,
}
