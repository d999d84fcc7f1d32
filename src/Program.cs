using Agent.Services;
using Agent.ViewModels;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Agent;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var dataDirectory = AgentRuntimeIdentity.DataDirectory;
        // A second launch asks the first to come forward and ends here.
        using var singleInstance = SingleInstanceActivationService.TryStartPrimary(dataDirectory);
        if (singleInstance is null)
        {
            return 0;
        }

        using var coordinator = new AgentCoordinator(
            new AgentSettingsStore(dataDirectory),
            new AgentStateStore(dataDirectory),
            new X11DesktopProbe());
        var viewModel = new MainWindowViewModel(coordinator, AppBranding.DisplayName);
        AgentLog.Info($"Agent {AgentAppInfo.Version} starting.");
        // The end of the desktop session (or a plain kill) sends SIGTERM: the lifetime shuts down, so
        // the main window's shutdown close saves the state before the process ends.
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        });
        return BuildAvaloniaApp(() => new App(coordinator, viewModel, singleInstance))
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(() => new App());

    private static AppBuilder BuildAvaloniaApp(Func<App> createApp)
        => AppBuilder.Configure(createApp)
            .UsePlatformDetect()
            .LogToTrace();
}
