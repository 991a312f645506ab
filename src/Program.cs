/*
 * Lets only one copy of the launcher run, using a named mutex; a second launch shows a message and
 * shuts down, and the instance that owns the mutex releases it on exit. Unhandled exceptions from
 * the UI dispatcher are written to a timestamped file and shown in a message box while the app
 * keeps running; those raised on other threads are only written to the file.
 */
using System.IO;
using System.Windows;

namespace FennoTec;

public partial class App : Application
{
    private static Mutex? _singleInstanceMutex;
    private static bool _ownsMutex;
    private const string MutexName = "Global\\FennoTec_RedM_prairie_example_SingleInstance";

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned set to true, this process owns the mutex only if it created it; the
        // "Global\" prefix makes the name visible across user sessions.
        _singleInstanceMutex = new Mutex(true, MutexName, out bool createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            MessageBox.Show("FennoTec is already running.", "prairie.example", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(0);
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws if called without ownership, so an instance that was turned away
        // only disposes the handle.
        if (_ownsMutex)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogException(e.Exception);
        MessageBox.Show(
            $"Unexpected error:\n\n{e.Exception.Message}",
            "FennoTec — Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // This event cannot prevent the process from ending, so it only writes the log, and it
        // does so only when the thrown object is an Exception.
        if (e.ExceptionObject is Exception ex) LogException(ex);
    }

    private static void LogException(Exception ex)
    {
        try
        {
            var logRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FennoTec", "logs");
            Directory.CreateDirectory(logRoot);
            // The file name has a timestamp to the second, for example crash-20240101-120000.log.
            var logPath = Path.Combine(logRoot, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(logPath, $"[FennoTec — prairie.example]\nTimestamp : {DateTime.Now:O}\nType      : {ex.GetType().FullName}\nMessage   : {ex.Message}\n\nStack     :\n{ex.StackTrace}\n\nInner     :\n{ex.InnerException}\n");
        }
        catch { /* swallow */ }
    }
}
