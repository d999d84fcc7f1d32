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
            // A user close only hides the main window to the tray; it closes for real on Exit.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow(_viewModel!, _coordinator, _singleInstanceActivationService!);
        }

        base.OnFrameworkInitializationCompleted();
    }

    public void RequestShutdown()
    {
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
