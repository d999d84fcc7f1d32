using System.Text.Json;
using Agent.Models;
using Agent.Services;
using Agent.ViewModels;

namespace Agent.Tests;

public sealed class TrackingTimelineTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task StartTickStopRecordsOneSessionOnTheServerAndInTheDashboard()
    {
        using var harness = new CoordinatorHarness();
        harness.SettingsStore.Save(await server.SignInAsync("ana@example.com", "secret1"));
        var viewModel = new MainWindowViewModel(harness.Coordinator, "Agent");
        await viewModel.InitializeCommand.ExecuteAsync(null);

        await viewModel.StartTimerCommand.ExecuteAsync(null);
        Assert.Equal(0, harness.Last!.PendingCounts.Total);
        var startedUtc = DateTime.UtcNow;
        await harness.Coordinator.TickAsync(startedUtc.AddSeconds(5));
        Assert.True(harness.Last!.IsRunning);
        Assert.Equal(TimelineBucketStatus.Running, harness.Last.Timeline.Days.Single().Buckets.Last().Status);

        await viewModel.StopTimerCommand.ExecuteAsync(null);

        Assert.False(harness.Last!.IsRunning);
        Assert.Equal(0, harness.Last.PendingCounts.LifecycleOperations);
        var session = Assert.Single(harness.Last.Sessions);
        Assert.NotEqual(Guid.Empty, session.Id);
        Assert.False(session.IsOpen);
        var state = JsonDocument.Parse(await server.GetStateAsync()).RootElement.EnumerateArray()
            .Single(x => x.GetProperty("email").GetString() == "ana@example.com");
        Assert.Equal(0, state.GetProperty("openEntries").GetInt32());
        Assert.True(state.GetProperty("entries").GetInt32() >= 1);
    }

    [Fact]
    public async Task BreakEndsTheSessionAndResumeStartsANewOneOnTheSameTask()
    {
        using var harness = new CoordinatorHarness();
        harness.SettingsStore.Save(await server.SignInAsync("ana@example.com", "secret1"));
        await harness.Coordinator.InitializeAsync();
        var task = harness.Last!.Tasks[0];

        await harness.Coordinator.StartTimerAsync(task.ProjectId, task.Id);
        await harness.Coordinator.StartBreakAsync();
        Assert.True(harness.Last.IsOnBreak);
        Assert.False(harness.Last.IsRunning);
        Assert.True(harness.Last.CanStop);

        await harness.Coordinator.ResumeFromBreakAsync();

        Assert.True(harness.Last.IsRunning);
        Assert.False(harness.Last.IsOnBreak);
        Assert.Equal(task.Id, harness.Last.RunningTaskId);
        await harness.Coordinator.StopTimerAsync();
    }

    [Fact]
    public void TimelineBucketsShowActivityBreaksAndStops()
    {
        var day = new DateTime(2026, 3, 2);
        var now = day.AddHours(12);
        var sessions = new List<TimeSession>
        {
            new() { StartTime = day.AddHours(9), EndTime = day.AddHours(9).AddMinutes(10), TotalMinutes = 10, ActivityPercent = 80 },
            new() { StartTime = day.AddHours(9).AddMinutes(10), EndTime = day.AddHours(9).AddMinutes(20), TotalMinutes = 10, ActivityPercent = 20 },
            new() { StartTime = day.AddHours(10), EndTime = day.AddHours(10).AddMinutes(10), TotalMinutes = 10, ActivityPercent = 60 },
        };
        var breaks = new List<BreakPeriod> { new(day.AddHours(9).AddMinutes(25), day.AddHours(9).AddMinutes(35)) };

        var timeline = DashboardSnapshotBuilder.BuildTimeline(sessions, null, 0, TimelinePeriod.Day, day, now, null, breaks);

        var buckets = timeline.Days.Single().Buckets;
        Assert.Equal(TimelineBucketStatus.Active, buckets[0].Status);
        Assert.Equal(TimelineBucketStatus.Tracked, buckets[1].Status);
        Assert.Equal(TimelineBucketStatus.Break, buckets[2].Status);
        Assert.Equal(TimelineBucketStatus.Stopped, buckets[4].Status);
        Assert.Equal(TimelineBucketStatus.Active, buckets[6].Status);
        Assert.Equal(30, timeline.Days.Single().TotalMinutes);
        Assert.False(timeline.CanNavigateNext);
        Assert.Equal("Day tracked: 0h 30m", timeline.SelectedPeriodTotalText);
    }

    [Fact]
    public void SessionsCrossingMidnightSplitIntoDaysAndMonthRows()
    {
        var now = new DateTime(2026, 3, 10, 12, 0, 0);
        var sessions = new List<TimeSession>
        {
            new() { StartTime = new DateTime(2026, 3, 4, 23, 30, 0), EndTime = new DateTime(2026, 3, 5, 1, 15, 0), TotalMinutes = 105, ActivityPercent = 100 },
        };

        var week = DashboardSnapshotBuilder.BuildTimeline(sessions, null, 0, TimelinePeriod.Week, now.AddDays(-6), now);
        var month = DashboardSnapshotBuilder.BuildTimeline(sessions, null, 0, TimelinePeriod.Month, now, now);

        Assert.Equal([75, 30], week.Days.Select(d => d.TotalMinutes));
        Assert.Equal(TimelineDisplayMode.DailySummary, month.DisplayMode);
        Assert.Equal([new DateTime(2026, 3, 5), new DateTime(2026, 3, 4)], month.MonthDays.Select(d => d.Date));
        Assert.False(month.CanNavigateNext);
        Assert.Equal("Active periods", month.MonthDays[0].StatusLabel);
    }
}
