/*
 * Starts the WPF application as one instance per profile. The first launch owns a named mutex and
 * listens on a named event from a background thread. A later launch signals that event and exits,
 * which makes the running window restore itself from the tray. The class also logs unhandled
 * errors and releases both handles on exit.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using LightVoice.Services;

namespace LightVoice;

public partial class App : Application
{
    public static Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
    public static string VersionString => $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";

    private const string InstanceMutexName = @"Local\LightVoice.SingleInstance";
    private const string ShowEventName = @"Local\LightVoice.ShowWindow";
    private static Mutex? _instanceMutex;
    private static EventWaitHandle? _showEvent;

    protected override void OnStartup(StartupEventArgs e)
    {
        Log.Verbose = e.Args.Contains("--verbose") || e.Args.Contains("-v");
        var pi = Array.IndexOf(e.Args, "--profile");
        // A trailing "--profile" with no name after it is ignored.
        if (pi >= 0 && pi + 1 < e.Args.Length) Settings.UseProfile(e.Args[pi + 1]);
        var suffix = Settings.Profile.Length > 0 ? "." + Settings.Profile : "";

        // With profile "work", the mutex name gets the suffix ".work", so each profile runs its
        // own instance. The "Local\" prefix scopes the name to the current session.
        _instanceMutex = new Mutex(true, InstanceMutexName + suffix, out var isNew);
        if (!isNew)
        {
            // Errors are swallowed here because this process exits right after either way.
            try { if (EventWaitHandle.TryOpenExisting(ShowEventName + suffix, out var ev)) { ev.Set(); ev.Dispose(); } }
            catch { /* ignore */ }
            Shutdown();
            return;
        }
        base.OnStartup(e);

        Log.Info($"===== LightVoice {VersionString} kaivitub =====" + (Settings.Profile.Length > 0 ? " (profiil: " + Settings.Profile + ")" : ""));
        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Log.Error("Kasitlemata viga (domeen)", ex);
            // Flushes now because the process may end right after this event.
            Log.Flush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Kasitlemata viga (task)", args.Exception);
            // Marks the exception as observed so it is only logged.
            args.SetObserved();
        };

        // An auto-reset event wakes the loop once per signal from a second launch.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName + suffix);
        new Thread(ShowEventLoop) { IsBackground = true, Name = "LightVoice.Activate" }.Start();

        var main = new MainWindow();
        base.MainWindow = main;
        if (Settings.Current.StartMinimized || e.Args.Contains("--tray"))
        {
            main.StartHidden();
            Log.Info("Kaivitatud tegumiriba salve");
        }
        else
        {
            main.Show();
        }
    }

    private void ShowEventLoop()
    {
        while (_showEvent is not null)
        {
            try
            {
                // Disposing the event in OnExit makes the wait throw, and the catch below then
                // ends the loop.
                if (!_showEvent.WaitOne()) continue;
                // The restore is marshalled to the UI thread because window calls must run there.
                Dispatcher.BeginInvoke(new Action(() => MainWindow?.RestoreFromTray()));
            }
            catch { break; }
        }
    }

    public static MainWindow? MainWindow
    {
        get
        {
            return Current?.Windows.OfType<MainWindow>().FirstOrDefault();
        }
    }

    private void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Kasitlemata viga (UI)", e.Exception);
        Log.Flush();
        var result = MessageBox.Show(
            "LightVoice sattus ootamatusse olukorda.\n\n" + e.Exception.Message + "\n\nKas soovid tood jatkata? Logi asub siin:\n" + Log.LogFilePath,
            "LightVoice", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            e.Handled = true;
        }
        else
        {
            // Both answers mark the error handled so the default crash is suppressed. "No" then
            // closes the app normally.
            e.Handled = true;
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("LightVoice sulgub");
        Log.Shutdown();
        try { _showEvent?.Dispose(); } catch { }
        // The catch covers a process that never owned the mutex, because it was not the first
        // instance.
        try { _instanceMutex?.ReleaseMutex(); _instanceMutex?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
