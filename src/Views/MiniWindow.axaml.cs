/*
 * A compact window that forwards button clicks to callbacks from its owner and turns ordinary
 * close requests into hiding to the tray. The parameterless constructor installs no-op callbacks
 * so the XAML loader can build it, and the full constructor replaces them and binds the view
 * model.
 */
using System;
using Agent.ViewModels;
using Agent.Services;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace Agent.Views;

public partial class MiniWindow : Avalonia.Controls.Window
{
    private readonly Func<Task> _promptCredentialsAsync;
    private readonly Func<Task> _openUpdateDownloadAsync;
    private readonly Action _restoreMainMode;
    private readonly Action _hideToTray;
    private bool _allowClose;

    // Parameterless constructor for Avalonia XAML loader.
    public MiniWindow()
    {
        // No-op defaults keep every click and close handler callable when no callbacks were
        // supplied.
        _promptCredentialsAsync = () => Task.CompletedTask;
        _openUpdateDownloadAsync = () => Task.CompletedTask;
        _restoreMainMode = () => { };
        _hideToTray = () => { };
        InitializeComponent();
        Classes.Add(AgentAppInfo.UiModeClass);
        Icon = AgentIconProvider.Load();
        Closing += MiniWindow_Closing;
    }

    public MiniWindow(
        MainWindowViewModel viewModel,
        Func<Task> promptCredentialsAsync,
        Action restoreMainMode,
        Action hideToTray,
        Func<Task> openUpdateDownloadAsync
    ) : this()
    {
        // These run after this(), so they overwrite the no-op defaults.
        _openUpdateDownloadAsync = openUpdateDownloadAsync;
        _promptCredentialsAsync = promptCredentialsAsync;
        _restoreMainMode = restoreMainMode;
        _hideToTray = hideToTray;
        DataContext = viewModel;
    }

    private async void ChangeCredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        await _promptCredentialsAsync();
    }

    private void MaxModeButton_Click(object sender, RoutedEventArgs e)
    {
        _restoreMainMode();
    }

    private async void UpdateDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // A click with no view model or a blank download URL does nothing.
        if (DataContext is not MainWindowViewModel viewModel ||
            string.IsNullOrWhiteSpace(viewModel.UpdateDownloadUrl))
        {
            return;
        }

        await _openUpdateDownloadAsync();
    }

    private void MiniWindow_Closing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Closes flagged by CloseForExit, or whose reason MainWindow.IsSessionEndClose accepts,
        // proceed normally.
        if (_allowClose || MainWindow.IsSessionEndClose(e.CloseReason))
        {
            return;
        }

        // Cancelling keeps the window alive, and the hide callback runs instead.
        e.Cancel = true;
        _hideToTray();
    }

    public void CloseForExit()
    {
        // The flag must be set before Close so the Closing handler lets this close through.
        _allowClose = true;
        Close();
    }
}
