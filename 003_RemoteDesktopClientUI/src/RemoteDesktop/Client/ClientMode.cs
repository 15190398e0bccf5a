namespace RemoteDesktop.Client;

using System.Windows;
using RemoteDesktop.Client.SessionManagement;
using RemoteDesktop.Client.UI;
using RemoteDesktop.Shared.Localization;

/// <summary>
/// Starts and tears down the client session logic (without a window).
/// </summary>
public static class ClientMode
{
    /// <summary>Starts the client session; returns null if already running.</summary>
    public static IAsyncDisposable? Start(Application app, bool autostart = false)
    {
        // Initially owned mutex in the per-session Local namespace; created is false when another
        // client in this user session holds it.
        Mutex clientMutex = new(true, @"Local\Belleza.Kunde", out bool created);
        if (!created)
        {
            clientMutex.Dispose();
            // Autostart exits silently; only a manual start tells the user.
            if (autostart)
            {
                return null;
            }

            MessageBox.Show(Loc.T("client.alreadyRunning"), "Belleza",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        ClientSettings settings = ClientSettings.Load(null);
        ClientSessionController controller =
            new(settings, new IdentityStore(), new PairingStore());

        MainWindow window = new(controller);
        app.MainWindow = window;

        // Autostart opens minimized without taking focus.
        if (autostart)
        {
            window.WindowState = WindowState.Minimized;
            window.ShowActivated = false;
        }

        window.Show();
        controller.Start();
        return new Cleanup(controller, clientMutex);
    }

    private sealed class Cleanup : IAsyncDisposable
    {
        private readonly ClientSessionController _controller;
        private readonly Mutex _mutex;

        public Cleanup(ClientSessionController controller, Mutex mutex)
        {
            _controller = controller;
            _mutex = mutex;
        }

        public async ValueTask DisposeAsync()
        {
            // The mutex is released last, so a new client cannot start while this controller is
            // still shutting down.
            await _controller.DisposeAsync();
            _mutex.Dispose();
        }
    }
}
