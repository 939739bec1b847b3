/*
 * The desktop program's start. Main restricts native library loading to System32 before anything
 * else, as the command line does, then runs the application. Startup, inside the running
 * dispatcher so that the view models capture its synchronization context, loads the remembered
 * settings and shows the main window.
 */
using System.Reflection;
using System.Windows;
using NetDoctor.Desktop.Services;
using NetDoctor.Windows;

namespace NetDoctor.Desktop;

/// <summary>The NetDoctor window application.</summary>
public sealed class App : Application
{
    [STAThread]
    private static int Main()
    {
        NativeLibraryPolicy.RestrictToSystem32();
        return new App().Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var store = new SettingsStore(SettingsStore.DefaultPath);
        new MainWindow(store, store.Load(), GetVersion()).Show();
    }

    /// <summary>The informational version without build metadata, so "1.2.3+abc" yields "1.2.3".</summary>
    internal static string GetVersion()
    {
        string? informational = typeof(App).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return informational?.Split('+')[0] ?? "0.0.0";
    }
}
