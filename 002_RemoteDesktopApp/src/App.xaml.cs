using System;
using System.Linq;
using System.Windows;
using RemoteDesktop.Admin;
using RemoteDesktop.App.UI;
using RemoteDesktop.Client;
using RemoteDesktop.Shared.Localization;
using RemoteDesktop.Shared.Protocol;

namespace RemoteDesktop.App;

public enum StartMode { None, Kunde, Support }

public partial class App : Application
{
    private IAsyncDisposable? _running;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // gespeicherte Sprache noch vor dem Dialog laden
        Loc.LoadSaved();
        ChatInbox.CleanupStale();

        // dieselbe EXE fuer Kunde und Support
        var mode = ModeFromArgs(e.Args) ?? StartWindow.Choose();

        _running = mode switch
        {
            StartMode.Kunde   => ClientMode.Start(this, autostart: e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase)),
            StartMode.Support => AdminMode.Start(this),
            _ => null,
        };

        // Choose returns None when the dialog is closed without a pick. Nothing is started then,
        // so the app exits.
        if (_running == null) Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        var running = _running;
        // Disposal is waited for at most two seconds, so exit cannot hang on a stalled session.
        running?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        ChatInbox.Cleanup();
        base.OnExit(e);
    }

    /// <summary>--kunde/--client bzw. --support/--admin starten direkt den jeweiligen Modus.</summary>
    private static StartMode? ModeFromArgs(string[] args)
    {
        // The first recognized switch wins, compared case-insensitively. Other arguments are
        // ignored.
        foreach (var a in args)
            switch (a.ToLowerInvariant())
            {
                case "--kunde":
                case "--client":  return StartMode.Kunde;
                case "--support":
                case "--admin":   return StartMode.Support;
            }
        return null;
    }
}
