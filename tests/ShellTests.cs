using System.Net;
using System.Net.Sockets;
using Agent.Models;
using Agent.Services;
using Agent.ViewModels;
using Agent.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;

namespace Agent.Tests;

/// <summary>
/// A headless window takes Avalonia's one UI thread, to which the view models post: these tests
/// run alone, after the others.
/// </summary>
[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public sealed class ShellTestsCollection;

[Collection(nameof(ShellTests))]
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

    [Fact]
    public async Task ShowingTheMainWindowAgainRunsNoSecondStartUp()
    {
        using var harness = new CoordinatorHarness();
        var dead = new TcpListener(IPAddress.Loopback, 0);
        dead.Start();
        harness.SettingsStore.Save(new AgentSettings
        {
            ApiBaseUrl = $"http://127.0.0.1:{((IPEndPoint)dead.LocalEndpoint).Port}",
            AuthMode = "password", AgentEmail = "a@b.c", AgentPassword = "pw", OrganizationId = Guid.NewGuid(), EmployeeId = Guid.NewGuid()
        });
        dead.Stop();
        harness.StateStore.Save(new AgentPendingState
        {
            LifecycleOperations = [new() { OperationType = "end_session", ClientSessionId = Guid.NewGuid(), OccurredAtUtc = DateTime.UtcNow }]
        });
        using var singleInstance = SingleInstanceActivationService.TryStartPrimary(harness.DataDirectory)!;
        using var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));

        var queued = await session.Dispatch(async () =>
        {
            var viewModel = new MainWindowViewModel(harness.Coordinator, "Agent");
            var window = new MainWindow(viewModel, harness.Coordinator, singleInstance);
            for (var round = 0; round < 3; round++)
            {
                window.Show();
                await viewModel.InitializeCommand.ExecutionTask!;
                window.Hide();
            }

            return harness.StateStore.Load()!.LifecycleOperations.Count;
        }, CancellationToken.None);

        Assert.Equal(1, queued);
    }

    private static class HeadlessApp
    {
        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
