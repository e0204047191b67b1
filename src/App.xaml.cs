/*
 * Allows only one running copy: the first process creates and owns the named mutex until exit,
 * while any later process sends an activate message to the running copy and shuts down.
 */
using System.Threading;
using System.Windows;
using VideoDownloader.App.Services;

namespace VideoDownloader.App;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the mutex stays owned for the app's whole lifetime.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstanceMutex = new Mutex(true, "VideoD.App.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            PipeServer.TrySendToRunningInstance("{\"type\":\"activate\"}", 1500);
            Shutdown();
            return;
        }
        // Runs only in the first instance, so the main window from StartupUri opens only there.
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
