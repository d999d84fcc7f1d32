using System.Net.Sockets;
using Agent.Services;
using Agent.ViewModels;
using Agent.Views;
using Avalonia.Controls;

namespace Agent.Tests;

public sealed class ShellTests
{
    [Fact]
    public void TheTrayRemembersWhichWindowToBringBack()
    {
        var state = new AgentPresentationState();

        state.SetMiniVisible();
        state.SetTrayHidden();
        Assert.Equal(AgentPresentationMode.TrayHidden, state.CurrentMode);
        Assert.Equal(AgentPresentationMode.Mini, state.LastNonTrayMode);

        state.SetMaxVisible();
        state.SetTrayHidden();
        Assert.Equal(AgentPresentationMode.Max, state.LastNonTrayMode);
    }

    [Fact]
    public async Task ASecondLaunchAsksTheFirstToComeForwardAndEnds()
    {
        var folder = Directory.CreateTempSubdirectory("agent-shell-").FullName;
        var first = SingleInstanceActivationService.TryStartPrimary(folder)!;
        var activated = new TaskCompletionSource();
        first.ActivationRequested += () => activated.TrySetResult();

        Assert.Null(SingleInstanceActivationService.TryStartPrimary(folder));
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));

        first.Dispose();
        using var next = SingleInstanceActivationService.TryStartPrimary(folder);
        Assert.NotNull(next);
    }

    [Fact]
    public void ASocketLeftByACrashDoesNotStopTheNextStart()
    {
        var folder = Directory.CreateTempSubdirectory("agent-shell-").FullName;
        using (var crashed = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            crashed.Bind(new UnixDomainSocketEndPoint(Path.Combine(folder, "agent-instance.sock")));
            crashed.Listen(1);
        }

        using var primary = SingleInstanceActivationService.TryStartPrimary(folder);
        Assert.NotNull(primary);
    }

    [Theory]
    [InlineData(WindowCloseReason.WindowClosing, false)]
    [InlineData(WindowCloseReason.Undefined, false)]
    [InlineData(WindowCloseReason.OwnerWindowClosing, false)]
    [InlineData(WindowCloseReason.ApplicationShutdown, true)]
    [InlineData(WindowCloseReason.OSShutdown, true)]
    public void OnlyAShutdownCloseEndsTheAgent(WindowCloseReason reason, bool endsTheAgent)
    {
        Assert.Equal(endsTheAgent, MainWindow.IsSessionEndClose(reason));
    }

    [Fact]
    public async Task TheChosenThemeIsKeptForTheNextStart()
    {
        string folder;
        using (var harness = new CoordinatorHarness())
        {
            folder = harness.DataDirectory;
            await harness.Coordinator.InitializeAsync();
            var viewModel = new MainWindowViewModel(harness.Coordinator, "Test");

            viewModel.SelectedThemePreference = "Dark";

            Assert.Equal("dark", viewModel.SelectedThemePreference);
        }

        using var restarted = new CoordinatorHarness(folder);
        await restarted.Coordinator.InitializeAsync();
        Assert.Equal("dark", restarted.Last!.ThemePreference);
    }
}
