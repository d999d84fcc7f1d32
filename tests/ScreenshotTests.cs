using Agent.Services;

namespace Agent.Tests;

public sealed class ScreenshotTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private const string Bravo = "11111111-0000-0000-0000-000000000002";

    [Theory]
    [InlineData("ana@example.com", "secret1", null, 1)] // Acme: one screenshot in each 10-minute window
    [InlineData("ben@example.com", "secret2", Bravo, 0)] // Bravo: screenshots off
    public async Task TrackingTakesOneScreenshotInTheWindowWhereTheOrganisationAllowsIt(
        string email, string password, string? organizationId, int expected)
    {
        using var harness = new CoordinatorHarness();
        harness.SettingsStore.Save(await server.SignInAsync(email, password, organizationId is null ? null : Guid.Parse(organizationId)));
        await harness.Coordinator.InitializeAsync();
        await harness.Coordinator.StartTimerAsync(harness.Last!.SelectedProjectId, harness.Last.SelectedTaskId);
        var startUtc = harness.Last.CurrentSessionStartedAt!.Value.ToUniversalTime();

        // Ticks every 5 s across the first window; the latest moment a window can draw is 0.999 of it.
        foreach (var seconds in Enumerable.Range(1, 119).Select(i => i * 5.0).Append(599.5))
        {
            await harness.Coordinator.TickAsync(startUtc.AddSeconds(seconds));
        }

        var snapshot = harness.Last;
        Assert.Equal(expected == 1, snapshot.ScreenshotsEnabled);
        Assert.Equal(expected, harness.Desktop.Captures);
        Assert.Equal(0, snapshot.PendingCounts.ScreenshotBatches);
        Assert.Equal(expected, snapshot.RecentScreenshots.Count);
        foreach (var shot in snapshot.RecentScreenshots)
        {
            Assert.InRange(shot.CapturedAtUtc, startUtc, startUtc.AddMinutes(10));
            Assert.Equal(shot.CapturedAtUtc, snapshot.LastScreenshotUtc);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, await harness.Coordinator.GetScreenshotImageAsync(shot.Id));
        }
    }

    [Theory]
    [InlineData(10, 0.0, 0.0)]
    [InlineData(10, 0.5, 300.0)]
    [InlineData(10, 1.0, 599.4)] // a draw of 1 stays inside the window
    [InlineData(10, -0.5, 0.0)]
    [InlineData(0, 0.5, 30.0)] // an interval under a minute counts as one minute
    public void TheMomentFallsInsideTheWindow(int intervalMinutes, double randomFraction, double expectedSeconds)
    {
        var windowStart = new DateTime(2025, 3, 4, 9, 0, 0, DateTimeKind.Utc);

        var moment = AgentCoordinator.ScheduleScreenshotMoment(windowStart, intervalMinutes, randomFraction);

        Assert.Equal(expectedSeconds, (moment - windowStart).TotalSeconds, precision: 3);
    }
}
