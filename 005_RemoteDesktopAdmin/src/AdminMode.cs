using RemoteDesktop.Admin.SessionManagement;
using RemoteDesktop.Admin.UI;
using RemoteDesktop.Client.SessionManagement;

namespace RemoteDesktop.Admin;

/// <summary>Admin mode entry point: login window first, then the main window.</summary>
public static class AdminMode
{
    /// <summary>
    /// Returns null when the login is cancelled; otherwise the caller owns the returned controller
    /// and disposes it.
    /// </summary>
    public static IAsyncDisposable? Start(System.Windows.Application app)
    {
        var settings = AdminSettings.Load();
        var controller = new AdminSessionController(settings, new IdentityStore());

        var login = new LoginWindow(controller, settings);
        if (login.ShowDialog() != true)
        {
            _ = controller.DisposeAsync();
            return null;
        }

        var main = new MainWindow(controller, settings);
        app.MainWindow = main;
        // Closing the console ends the application.
        main.Closed += (_, _) => app.Shutdown();
        main.Show();
        return controller;
    }
}
