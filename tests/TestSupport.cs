using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Agent.Abstractions;
using Agent.Models;
using Agent.Services;

namespace Agent.Tests;

/// <summary>
/// Runs the stub server on a free loopback port for the tests of one class.
/// </summary>
public class StubServerFixture : IDisposable
{
    private readonly Process _process;

    public StubServerFixture()
        : this(new Dictionary<string, string>())
    {
    }

    /// <summary>
    /// Starts the stub with environment variables set, such as its STUB_* overrides.
    /// </summary>
    protected StubServerFixture(IReadOnlyDictionary<string, string> environment)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // The stub is built beside the tests: the same bin folder under stubs/.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
        {
            root = root.Parent!;
        }

        var outputFolder = Path.GetRelativePath(Path.Combine(root.FullName, "tests"), AppContext.BaseDirectory);
        var stubDll = Path.Combine(root.FullName, "stubs", outputFolder, "StubServer.dll");
        var startInfo = new ProcessStartInfo("dotnet", $"\"{stubDll}\" --urls {BaseUrl}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(stubDll)!
        };
        foreach (var (name, value) in environment)
        {
            startInfo.Environment[name] = value;
        }

        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        using var client = new HttpClient();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(BaseUrl + "/stub/state").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The stub server did not start.");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Signs in as the server's login answers it, the way the sign-in window does.
    /// </summary>
    public async Task<AgentSettings> SignInAsync(string email, string password, Guid? organizationId = null)
    {
        using var client = new HttpClient();
        var response = await client.PostAsJsonAsync(BaseUrl + "/api/auth/agent-login", new { email, password, organizationId });
        var login = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginAnswer>())!;
        return new AgentSettings
        {
            ApiBaseUrl = BaseUrl,
            AuthMode = "password",
            AgentEmail = email,
            AgentPassword = password,
            Token = login.Token,
            TokenExpiresAt = login.ExpiresAt,
            OrganizationId = login.OrganizationId,
            EmployeeId = login.EmployeeId,
            EmployeeName = login.EmployeeName
        };
    }

    public async Task<string> GetStateAsync()
    {
        using var client = new HttpClient();
        return await client.GetStringAsync(BaseUrl + "/stub/state");
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    private sealed record LoginAnswer(string Token, DateTime ExpiresAt, Guid OrganizationId, Guid EmployeeId, string? EmployeeName);
}

/// <summary>
/// A desktop whose idle time, foreground window and screen the test sets.
/// </summary>
public sealed class FakeDesktop : IDesktopProbe
{
    public TimeSpan? IdleTime { get; set; } = TimeSpan.Zero;

    public ForegroundWindowInfo? Foreground { get; set; }

    public int Captures { get; private set; }

    public bool SupportsScreenshots => true;

    public bool SupportsIdleTracking => IdleTime is not null;

    public bool SupportsForegroundTracking => true;

    public TimeSpan? GetIdleTime() => IdleTime;

    public ForegroundWindowInfo? GetForegroundWindow() => Foreground;

    public (byte[] Image, byte[] Thumbnail)? CaptureScreen()
    {
        Captures++;
        return ([0xFF, 0xD8, 0xFF, 0xD9], [0xFF, 0xD8, 0xFF, 0xD9]);
    }
}

/// <summary>
/// A coordinator on its own data folder, as the program builds one, with the tick left to the test.
/// </summary>
public sealed class CoordinatorHarness : IDisposable
{
    public CoordinatorHarness(string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("agent-tests-").FullName;
        SettingsStore = new AgentSettingsStore(DataDirectory);
        StateStore = new AgentStateStore(DataDirectory);
        Coordinator = new AgentCoordinator(SettingsStore, StateStore, Desktop, Timeout.InfiniteTimeSpan);
        Coordinator.StateChanged += snapshot => Last = snapshot;
    }

    public string DataDirectory { get; }

    public FakeDesktop Desktop { get; } = new();

    public AgentSettingsStore SettingsStore { get; }

    public AgentStateStore StateStore { get; }

    public AgentCoordinator Coordinator { get; }

    public AgentSnapshot? Last { get; private set; }

    public void Dispose()
    {
        Coordinator.Dispose();
    }
}
