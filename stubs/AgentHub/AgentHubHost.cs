// Stand-in for the server the agent (006) talks to (not part of this project). It hosts the SignalR
// hub at /remotedesktop with the MessagePack protocol (AgentHub.cs) and the update manifest at
// /api/manifest that AutoUpdateService reads. Everything is kept in memory.
//   dotnet run --project stubs/AgentHub -- --urls http://127.0.0.1:5090
// A release to offer: --ManifestVersion 2.2.0 --AgentPackage path/to/RemoteDesktop.Agent.exe
// (optionally --MinAgentVersion 2.2.0); without ManifestVersion the manifest answers 404.
using System.Security.Cryptography;

namespace RemoteDesktop.Stubs.Hubs;

public static class AgentHubHost
{
    public static async Task Main(string[] args) => await (await StartAsync(args)).WaitForShutdownAsync();

    /// <summary>
    /// Builds and starts the server; <paramref name="args"/> as for any ASP.NET Core app (--urls).
    /// With port 0 the bound address is in the returned app's Urls.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<HubState>();
        // Frames go up to 3.5 MB (RelayFramePolicy) and file chunks up to 1 MB.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024).AddMessagePackProtocol();
        var app = builder.Build();
        app.MapHub<AgentHub>("/remotedesktop");

        var version = app.Configuration["ManifestVersion"];
        var package = app.Configuration["AgentPackage"];
        var sha256 = package is null ? null : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
        app.MapGet("/api/manifest", () => string.IsNullOrEmpty(version)
            ? Results.NotFound()
            : Results.Json(new
            {
                version,
                downloads = package is null ? null : new { agent = "/downloads/agent", agentSha256 = sha256 },
                compatibility = new { minAgentVersion = app.Configuration["MinAgentVersion"] },
                buildTimestamp = package is null ? (DateTime?)null : File.GetLastWriteTimeUtc(package)
            }));
        if (package is not null)
            app.MapGet("/downloads/agent", () => Results.File(Path.GetFullPath(package), "application/octet-stream"));

        await app.StartAsync();
        return app;
    }
}
