namespace Agent.Abstractions;

/// <summary>
/// What the agent reads from the user's desktop: input idle time, the foreground window and the
/// screen. A member answers null where the desktop can't tell.
/// </summary>
public interface IDesktopProbe
{
    bool SupportsScreenshots { get; }

    bool SupportsIdleTracking { get; }

    bool SupportsForegroundTracking { get; }

    TimeSpan? GetIdleTime();

    ForegroundWindowInfo? GetForegroundWindow();

    (byte[] Image, byte[] Thumbnail)? CaptureScreen();
}

public sealed record ForegroundWindowInfo(string ProcessName, string AppName, string? WindowTitle);
