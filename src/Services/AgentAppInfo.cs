using System.Reflection;

namespace Agent.Services;

public static class AgentAppInfo
{
    public const string DefaultThemePreference = "system";

    /// <summary>
    /// The style class every window carries, so desktop-only styles can target it.
    /// </summary>
    public const string UiModeClass = "desktop";

    /// <summary>
    /// The assembly's version without its build metadata, e.g. "1.0.0".
    /// </summary>
    public static string Version { get; } =
        (typeof(AgentAppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    public static string EnvironmentName { get; } =
        Environment.GetEnvironmentVariable("DORDATOR_AGENT_ENVIRONMENT") is { Length: > 0 } name ? name.Trim() : "Production";

    public static bool IsProductionEnvironment => string.Equals(EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase);
}

public static class AppBranding
{
    public const string DisplayName = "Time Tracker";

    public const string AgentTitle = DisplayName + " Agent";

    public const string CredentialsTitle = "Sign in to " + AgentTitle;
}

public static class AgentRuntimeIdentity
{
    /// <summary>
    /// The server address set for this machine, read from the environment; null when unset.
    /// </summary>
    public static string? ConfiguredApiBaseUrl => Environment.GetEnvironmentVariable("DORDATOR_AGENT_API_BASE_URL");

    /// <summary>
    /// The folder that holds the settings, the pending state and the log.
    /// </summary>
    public static string DataDirectory =>
        Environment.GetEnvironmentVariable("DORDATOR_AGENT_DATA_DIR") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DordatorAgent");
}

/// <summary>
/// The update being installed: the version and installer hash the server announced.
/// </summary>
public static class AgentProductionMode
{
    public static string? TargetVersion { get; set; }

    public static string? ApplicationSha256 { get; set; }
}

public static class AgentLoginErrors
{
    /// <summary>
    /// Known codes get their own text; otherwise the server's detail, then the status decides.
    /// </summary>
    public static string ToUserMessage(string? code, string? detail, int statusCode)
    {
        switch (code?.Trim().ToLowerInvariant())
        {
            case "invalid_credentials":
                return "Incorrect email or password.";
            case "organization_access_denied":
                return "Your account has no access to this organization.";
        }

        if (!string.IsNullOrWhiteSpace(detail))
        {
            return detail.Trim();
        }

        return statusCode switch
        {
            400 => "The sign-in request was not accepted. Check your email and password.",
            401 => "Incorrect email or password.",
            403 => "Your account is not allowed to use the agent.",
            429 => "Too many sign-in attempts. Wait a minute and try again.",
            >= 500 => "The server is having trouble. Try again in a few minutes.",
            _ => $"Sign-in failed (HTTP {statusCode})."
        };
    }
}

public static class AgentLog
{
    private static readonly object Sync = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var line = $"{DateTime.UtcNow:O} {level} {message}{(exception is null ? string.Empty : " " + exception)}";
        try
        {
            lock (Sync)
            {
                Console.Error.WriteLine(line);
                Directory.CreateDirectory(AgentRuntimeIdentity.DataDirectory);
                File.AppendAllText(Path.Combine(AgentRuntimeIdentity.DataDirectory, "agent.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // Logging never stops the agent.
        }
    }
}
