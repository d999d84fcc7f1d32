namespace Agent.Models;

/// <summary>
/// The account, the organisation's rules and the user's choices, kept in the user's settings file.
/// </summary>
public sealed class AgentSettings
{
    public string ApiBaseUrl { get; set; } = string.Empty;

    public string? AuthMode { get; set; }

    public string? AgentEmail { get; set; }

    public string? AgentPassword { get; set; }

    public string? ApiKey { get; set; }

    public string? Token { get; set; }

    public DateTime TokenExpiresAt { get; set; }

    public Guid OrganizationId { get; set; }

    public Guid EmployeeId { get; set; }

    public string? EmployeeName { get; set; }

    public string ThemePreference { get; set; } = "system";

    public Guid? ProjectId { get; set; }

    public Guid? TaskItemId { get; set; }

    public List<Guid> HiddenProjectIds { get; set; } = [];

    public int? IdleWarnMinutes { get; set; }

    public int? AutoStopIdleMinutes { get; set; }

    public int StandardWorkdayMinutes { get; set; } = 480;

    /// <summary>
    /// "light" and "dark" are kept, in any case; anything else reads "system".
    /// </summary>
    public static string NormalizeThemePreference(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "light" or "dark" ? normalized : "system";
    }

    /// <summary>
    /// Trims the address and its trailing slashes.
    /// </summary>
    public static string NormalizeApiBaseUrl(string? value)
    {
        return (value ?? string.Empty).Trim().TrimEnd('/');
    }
}
