using Agent.Services;
using Agent.ViewModels;
using Agent.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Agent;

public partial class App : Application
{
    private readonly AgentCoordinator? _coordinator;
    private readonly MainWindowViewModel? _viewModel;
    private readonly SingleInstanceActivationService? _singleInstanceActivationService;

    public App()
    {
    }

    public App(AgentCoordinator coordinator, MainWindowViewModel viewModel, SingleInstanceActivationService singleInstanceActivationService)
    {
        _coordinator = coordinator;
        _viewModel = viewModel;
        _singleInstanceActivationService = singleInstanceActivationService;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && _coordinator is not null)
        {
            // The agent lives in the tray: closing a window never ends it, only Exit does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = new MainWindow(_viewModel!, _coordinator, _singleInstanceActivationService!);
        }

        base.OnFrameworkInitializationCompleted();
    }

    public void RequestShutdown()
    {
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
