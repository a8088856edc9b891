using System.Windows;
using RelayTerm.Net;
using RelayTerm.Remote;
using RelayTerm.Services;
using RelayTerm.UI;

namespace RelayTerm;

/// <summary>
/// The start: applies the RELAYTERM_* policy overrides, loads the settings, serves the local pipe
/// through whichever connection is active, and shows the login, then the main window.
/// </summary>
public partial class App : Application
{
    private AppSettings _settings = null!;
    private AdminApiClient _admin = null!;
    private LocalEndpointIpc? _ipc;
    private RelayTerm.MainWindow? _main;

    /// <summary>The connection the local pipe's requests go through; MainWindow sets it.</summary>
    public static ConnectionManager? ActiveConnection { get; set; }

    /// <summary>Clears ActiveConnection only if it is still this connection.</summary>
    public static void ClearConnection(ConnectionManager conn)
    {
        if (ReferenceEquals(ActiveConnection, conn)) ActiveConnection = null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        EndpointPolicy.ApplyEnvironmentOverrides();
        _settings = AppSettings.Load();
        _admin = new AdminApiClient();
        _ipc = new LocalEndpointIpc(() => ActiveConnection?.Exec, () => ActiveConnection?.Files, () => ActiveConnection?.Sync);
        _ipc.Start();
        Relogin();
    }

    /// <summary>Closes the main window without ending the application, logs out and shows the
    /// login again; cancelling it ends the application.</summary>
    public void Relogin()
    {
        if (_main is { } open)
        {
            _main = null;
            open.Close();
        }
        _admin.Logout();
        if (new LoginWindow(_settings, _admin).ShowDialog() != true)
        {
            Shutdown();
            return;
        }
        var main = new RelayTerm.MainWindow(_admin, _settings);
        // Closing the main window other than through Relogin ends the application.
        main.Closed += (_, _) => { if (ReferenceEquals(_main, main)) Shutdown(); };
        _main = main;
        MainWindow = main;
        main.Show();
    }
}
