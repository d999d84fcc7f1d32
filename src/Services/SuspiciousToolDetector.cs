using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Spots tools that fake activity by their process name or window title.
/// </summary>
public static class SuspiciousToolDetector
{
    public static readonly IReadOnlyList<string> DefaultProcessPatterns =
        ["jiggler", "mousejiggle", "autoclick", "auto-clicker", "movemouse", "caffeine"];

    public static readonly IReadOnlyList<string> DefaultWindowKeywords =
        ["mouse jiggler", "auto clicker", "autoclicker", "move mouse"];

    /// <summary>
    /// The process name is checked first; matching ignores case.
    /// </summary>
    public static SuspiciousToolMatch? Detect(
        string? processName,
        string? windowTitle,
        IEnumerable<string> processPatterns,
        IEnumerable<string> windowKeywords)
    {
        var process = processName ?? string.Empty;
        var processPattern = processPatterns.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && process.Contains(p.Trim(), StringComparison.OrdinalIgnoreCase));
        if (processPattern is not null)
        {
            return new SuspiciousToolMatch(process, "process: " + processPattern.Trim());
        }

        var title = windowTitle ?? string.Empty;
        var keyword = windowKeywords.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k) && title.Contains(k.Trim(), StringComparison.OrdinalIgnoreCase));
        return keyword is null ? null : new SuspiciousToolMatch(process, "window: " + keyword.Trim());
    }

    /// <summary>
    /// A signature never sent, or last sent at least a cooldown ago, is sent again.
    /// </summary>
    public static bool ShouldEmit(DateTime? lastSentUtc, DateTime nowUtc, TimeSpan cooldown)
    {
        return lastSentUtc is null || nowUtc - lastSentUtc.Value >= cooldown;
    }
}
