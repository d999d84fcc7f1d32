using Agent.Services;
using Agent.ViewModels;
using Avalonia;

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
        return BuildAvaloniaApp(() => new App(coordinator, viewModel, singleInstance))
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(() => new App());

    private static AppBuilder BuildAvaloniaApp(Func<App> createApp)
        => AppBuilder.Configure(createApp)
            .UsePlatformDetect()
            .LogToTrace();
}
