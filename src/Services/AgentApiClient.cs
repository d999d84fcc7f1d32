using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Agent.Models;

namespace Agent.Services;

/// <summary>
/// The organisation's rules and the latest agent version, as the server gives them.
/// </summary>
public sealed record AgentServerConfig(
    bool ScreenshotsEnabled,
    int ScreenshotIntervalMinutes,
    int IdleWarnMinutes,
    int AutoStopIdleMinutes,
    int StandardWorkdayMinutes,
    List<string>? SuspiciousProcessPatterns,
    List<string>? SuspiciousWindowKeywords,
    string? LatestVersion,
    string? MinSupportedVersion,
    string? UpdateMessage,
    string? UpdateDownloadUrl,
    string? UpdateSha256);

/// <summary>
/// Calls the organisation's server with the signed-in employee's token. An expired or refused
/// token is renewed once with the saved email and password.
/// </summary>
public sealed class AgentApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly AgentSettings _settings;
    private readonly Action<AgentSettings>? _tokenRenewed;

    public AgentApiClient(AgentSettings settings, Action<AgentSettings>? tokenRenewed = null)
    {
        _settings = settings;
        _tokenRenewed = tokenRenewed;
        _http = new HttpClient
        {
            BaseAddress = new Uri($"{AgentSettings.NormalizeApiBaseUrl(settings.ApiBaseUrl)}/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public Task<AgentServerConfig?> GetConfigAsync(CancellationToken cancellationToken = default)
        => GetJsonAsync<AgentServerConfig>("api/agent/config", cancellationToken);

    public async Task<List<ProjectInfo>> GetProjectsAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<List<ProjectInfo>>("api/agent/projects", cancellationToken) ?? [];

    public Task<ProjectInfo?> CreateProjectAsync(string name, CancellationToken cancellationToken = default)
        => SendJsonAsync<ProjectInfo>(HttpMethod.Post, "api/agent/projects", new { name }, cancellationToken);

    public async Task<List<TaskInfo>> GetTasksAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<List<TaskInfo>>("api/agent/tasks", cancellationToken) ?? [];

    public Task<TaskInfo?> CreateTaskAsync(Guid projectId, string title, CancellationToken cancellationToken = default)
        => SendJsonAsync<TaskInfo>(HttpMethod.Post, "api/agent/tasks", new { projectId, title }, cancellationToken);

    public Task RenameTaskAsync(Guid taskId, string title, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Put, $"api/agent/tasks/{taskId}", new { title }, cancellationToken);

    public Task SetTaskStatusAsync(Guid taskId, string status, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, $"api/agent/tasks/{taskId}/status", new { status }, cancellationToken);

    public Task DeleteTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Delete, $"api/agent/tasks/{taskId}", null, cancellationToken);

    /// <summary>
    /// Answers the server's time entry id for the session.
    /// </summary>
    public async Task<Guid> StartSessionAsync(PendingSessionLifecycleOperation operation, CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync<TimeEntryResponse>(HttpMethod.Post, "api/agent/sessions/start", operation, cancellationToken);
        return response?.TimeEntryId ?? Guid.Empty;
    }

    public Task EndSessionAsync(PendingSessionLifecycleOperation operation, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/sessions/end", operation, cancellationToken);

    public Task SendHeartbeatAsync(Guid clientSessionId, Guid? timeEntryId, DateTime occurredAtUtc, int activityPercent, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/heartbeat", new { clientSessionId, timeEntryId, occurredAtUtc, activityPercent }, cancellationToken);

    public Task SendActivitiesAsync(IReadOnlyList<PendingActivity> activities, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/activities", activities, cancellationToken);

    public async Task<List<TimeSession>> GetSessionsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default)
    {
        var sessions = await GetJsonAsync<List<TimeSession>>(
            $"api/agent/sessions?from={Uri.EscapeDataString(fromUtc.ToString("O"))}&to={Uri.EscapeDataString(toUtc.ToString("O"))}",
            cancellationToken) ?? [];
        // The server speaks UTC; the dashboard works in local time.
        foreach (var session in sessions)
        {
            session.StartTime = session.StartTime.ToLocalTime();
            session.EndTime = session.EndTime?.ToLocalTime();
        }

        return sessions;
    }

    public Task SendIdleUpdateAsync(
        bool isIdle,
        DateTime occurredAtUtc,
        Guid? clientSessionId,
        Guid? timeEntryId,
        string eventType,
        int? idleMinutesBeforeReset,
        string? suspiciousProcessName,
        string? suspiciousWindowTitle,
        CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(
            HttpMethod.Post,
            "api/agent/idle",
            new { isIdle, occurredAtUtc, clientSessionId, timeEntryId, eventType, idleMinutesBeforeReset, suspiciousProcessName, suspiciousWindowTitle },
            cancellationToken);

    public Task UploadScreenshotsAsync(IReadOnlyList<PendingScreenshot> batch, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/screenshots", batch, cancellationToken);

    public async Task<List<RecentScreenshot>> GetRecentScreenshotsAsync(CancellationToken cancellationToken = default)
        => await GetJsonAsync<List<RecentScreenshot>>("api/agent/screenshots/recent", cancellationToken) ?? [];

    public async Task<byte[]?> GetScreenshotImageAsync(Guid screenshotId, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, $"api/agent/screenshots/{screenshotId}"), cancellationToken);
        return response.StatusCode == HttpStatusCode.NotFound ? null : await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public Task SendAppUsageAsync(IReadOnlyList<PendingAppUsageSessionState> sessions, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/app-usage", sessions, cancellationToken);

    public Task SendTimeInvalidationsAsync(IReadOnlyList<PendingTimeInvalidation> invalidations, CancellationToken cancellationToken = default)
        => SendJsonAsync<object>(HttpMethod.Post, "api/agent/time-invalidations", invalidations, cancellationToken);

    public void Dispose()
    {
        _http.Dispose();
    }

    private Task<T?> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
        => SendJsonAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    private async Task<T?> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonOptions)
        }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await ReadRefusalAsync(response, cancellationToken), null, response.StatusCode);
        }

        if (typeof(T) == typeof(object) || response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.Token) || _settings.TokenExpiresAt <= DateTime.UtcNow)
        {
            await RenewTokenAsync(cancellationToken);
        }

        var response = await SendWithTokenAsync(createRequest(), cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The server refused the token before its expiry: renew it once and try again.
        response.Dispose();
        await RenewTokenAsync(cancellationToken);
        return await SendWithTokenAsync(createRequest(), cancellationToken);
    }

    private Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Token);
        return TimeoutAsUnreachable(_http.SendAsync(request, cancellationToken), cancellationToken);
    }

    // HttpClient reports its own timeout as a cancellation; a server that does not answer is an
    // unreachable one to the agent: the queue keeps the work and the status reads Disconnected.
    private static async Task<HttpResponseMessage> TimeoutAsUnreachable(Task<HttpResponseMessage> send, CancellationToken cancellationToken)
    {
        try
        {
            return await send;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HttpRequestException("The server did not answer in time.", ex);
        }
    }

    private async Task RenewTokenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_settings.AgentEmail) || string.IsNullOrWhiteSpace(_settings.AgentPassword))
        {
            return;
        }

        using var response = await TimeoutAsUnreachable(_http.PostAsJsonAsync(
            "api/auth/agent-login",
            new { email = _settings.AgentEmail, password = _settings.AgentPassword, organizationId = (Guid?)_settings.OrganizationId },
            cancellationToken), cancellationToken);
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions, cancellationToken);
        if (string.IsNullOrWhiteSpace(login?.Token))
        {
            return;
        }

        _settings.Token = login.Token;
        _settings.TokenExpiresAt = login.ExpiresAt;
        _tokenRenewed?.Invoke(_settings);
    }

    /// <summary>
    /// The server's own words for a refusal (its "error" member), else the status.
    /// </summary>
    private static async Task<string> ReadRefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            if (await response.Content.ReadFromJsonAsync<ServerError>(JsonOptions, cancellationToken) is { Error: { Length: > 0 } error })
            {
                return error;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
        }

        return $"the server answered {(int)response.StatusCode} ({response.ReasonPhrase}).";
    }

    private sealed record ServerError(string? Code, string? Error);

    private sealed record TimeEntryResponse(Guid TimeEntryId);

    private sealed record LoginResponse(string? Token, DateTime ExpiresAt);
}
