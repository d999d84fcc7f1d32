using System.Net;
using System.Net.Sockets;
using Agent.Models;
using Agent.Services;
using C = Agent.Services.AgentCoordinator;

namespace Agent.Tests;

public sealed class SyncRecoveryTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private static readonly DateTime T = new(2026, 3, 10, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task WorkDoneOfflineIsKeptOnDiskAndSentInOrderWhenTheServerIsBack()
    {
        var settings = await server.SignInAsync("ana@example.com", "secret1");
        using var offline = new CoordinatorHarness();
        var dead = new TcpListener(IPAddress.Loopback, 0);
        dead.Start();
        settings.ApiBaseUrl = $"http://127.0.0.1:{((IPEndPoint)dead.LocalEndpoint).Port}";
        offline.SettingsStore.Save(settings);
        dead.Stop();
        var agent = offline.Coordinator;
        await agent.InitializeAsync();
        await agent.StartTimerAsync(null, null);
        await agent.TickAsync(DateTime.UtcNow);
        await agent.StopTimerAsync();
        await agent.ShutdownAsync(TimeSpan.FromSeconds(2));

        var last = offline.Last!;
        Assert.Equal(("Disconnected", 2, 1), (last.ConnectionStatus, last.PendingCounts.LifecycleOperations, last.PendingCounts.Activities));
        Assert.NotNull(last.SyncBannerText);
        var saved = offline.StateStore.Load()!.LifecycleOperations;
        Assert.Equal(["start_session", "end_session"], saved.Select(x => x.OperationType));

        using var online = new CoordinatorHarness(offline.DataDirectory);
        settings.ApiBaseUrl = server.BaseUrl;
        online.SettingsStore.Save(settings);
        await online.Coordinator.InitializeAsync();
        await online.Coordinator.TickAsync(DateTime.UtcNow);

        Assert.Equal(0, online.Last!.PendingCounts.Total);
        Assert.NotNull(online.Last.LastSyncUtc);
        var entry = (await ServerSessionsAsync(settings)).Single(s => s.ClientSessionId == saved[0].ClientSessionId);
        // Sent the other way round, the entry would start at its end.
        Assert.Equal((false, saved[0].OccurredAtUtc.ToLocalTime()), (entry.IsOpen, entry.StartTime));
    }

    [Theory]
    [InlineData(1, false, true)] // recent: goes on
    [InlineData(60, false, false)] // too old: closed at its last signal
    [InlineData(1, true, false)] // its end was queued before the crash
    public async Task ASavedSessionGoesOnOnlyWhileRecentAndNotEnded(int signalMinutesAgo, bool endQueued, bool recovered)
    {
        using var harness = new CoordinatorHarness();
        var settings = await server.SignInAsync("ana@example.com", "secret1");
        harness.SettingsStore.Save(settings);
        var signal = DateTime.UtcNow.AddMinutes(-signalMinutesAgo);
        var session = Session(DateTime.UtcNow.AddHours(-2), signal);
        var queue = new List<PendingSessionLifecycleOperation> { Op("start_session", session, session.StartedAtUtc) };
        queue.AddRange(endQueued ? [Op("end_session", session, signal)] : []);
        harness.StateStore.Save(new AgentPendingState { ActiveSession = session, LifecycleOperations = queue });
        await harness.Coordinator.InitializeAsync();
        await harness.Coordinator.TickAsync(DateTime.UtcNow);

        var entry = (await ServerSessionsAsync(settings)).Single(s => s.ClientSessionId == session.ClientSessionId);
        Assert.Equal((recovered, recovered), (harness.Last!.IsRunning, entry.IsOpen));
        Assert.Equal(recovered ? null : signal.ToLocalTime(), entry.EndTime);
        Assert.Equal(!endQueued, harness.Last.RecoveryBannerText is not null);
    }

    [Fact]
    public async Task ASavedSessionAfterAGapClosesAtItsLastSignalAndTracksOnAsANewOne()
    {
        using var harness = new CoordinatorHarness();
        var settings = await server.SignInAsync("ana@example.com", "secret1");
        harness.SettingsStore.Save(settings);
        var signal = DateTime.UtcNow.AddMinutes(-10);
        var session = Session(DateTime.UtcNow.AddHours(-2), signal);
        harness.StateStore.Save(new AgentPendingState { ActiveSession = session, LifecycleOperations = [Op("start_session", session, session.StartedAtUtc)] });

        await harness.Coordinator.InitializeAsync();

        Assert.Equal((true, "Tracking"), (harness.Last!.IsRunning, harness.Last.StatusText));
        Assert.NotNull(harness.Last.RecoveryBannerText);
        var entry = (await ServerSessionsAsync(settings)).Single(s => s.ClientSessionId == session.ClientSessionId);
        Assert.Equal(signal.ToLocalTime(), entry.EndTime);
    }

    [Fact]
    public async Task AClockGapEndsTheLiveSessionAtItsLastTickAndGoesOnAsANewOne()
    {
        using var harness = new CoordinatorHarness();
        var settings = await server.SignInAsync("ben@example.com", "secret2", new Guid("11111111-0000-0000-0000-000000000001"));
        harness.SettingsStore.Save(settings);
        await harness.Coordinator.InitializeAsync();
        await harness.Coordinator.StartTimerAsync(null, null);
        var t0 = DateTime.UtcNow;
        var woke = t0.AddSeconds(5) + C.SleepGapThreshold;
        foreach (var now in new[] { t0, t0.AddSeconds(5), woke })
        {
            await harness.Coordinator.TickAsync(now);
        }

        Assert.True(harness.Last!.IsRunning && harness.Last.RecoveryBannerText is not null);
        var entries = await ServerSessionsAsync(settings);
        Assert.Equal(2, entries.Count);
        Assert.Equal(t0.AddSeconds(5).ToLocalTime(), entries[0].EndTime);
        Assert.Equal((true, woke.ToLocalTime()), (entries[1].IsOpen, entries[1].StartTime));
    }

    [Theory]
    [InlineData(10, 30, true, null, true)] // the latest signal counts
    [InlineData(3, 1, true, null, true)] // the limit is at least five minutes
    [InlineData(10, 30, false, null, false)] // the server never heard of it
    [InlineData(10, 30, false, "start_session", true)]
    [InlineData(10, 30, true, "end_session", false)]
    public void RecoveryNeedsARecentSessionTheServerKnowsAndNoQueuedEnd(int signalMinutesAgo, int maxStale, bool synced, string? queued, bool expected)
    {
        var state = Session(T.AddHours(-2), T.AddMinutes(-signalMinutesAgo));
        state.StartSynced = synced;
        List<PendingSessionLifecycleOperation> queue = queued is null ? [] : [Op(queued, state, T)];

        Assert.Equal(expected, C.ShouldRecoverActiveSession(state, queue, T, maxStale));
    }

    [Theory]
    [InlineData(60, 3000, 0, 120, 0)] // carryover pending: now
    [InlineData(0, 3000, 600, 120, 60)] // stored time runs back from now
    [InlineData(0, 0, 0, 3, 3)] // a recent saved start is kept
    [InlineData(0, 0, 0, 10, 0)]
    public void ARecoveredSessionStartsWhereItsStoredTimeSays(int carryover, int total, int excluded, int savedMinutesAgo, int expectedMinutesAgo)
    {
        var state = new ActiveSessionState { CarryoverSeconds = carryover, TotalSeconds = total, ExcludedSeconds = excluded, StartTime = T.AddMinutes(-savedMinutesAgo) };

        Assert.Equal(T.ToLocalTime().AddMinutes(-expectedMinutesAgo), C.BuildRecoveredSessionStartTime(T.ToLocalTime(), state));
    }

    [Fact]
    public void ARecoveredEndedSessionRunsBackItsTotalFromTheBoundary()
    {
        var state = Session(T.AddHours(-3), T);
        state.ActiveSeconds = 450;
        state.TimeEntryId = Guid.NewGuid();

        var ended = C.BuildRecoveredEndedSession(state, state.ClientSessionId, T);

        Assert.Equal((state.TimeEntryId.Value, state.ClientSessionId, false), (ended.Id, ended.ClientSessionId!.Value, ended.IsOpen));
        Assert.Equal((T.ToLocalTime().AddMinutes(-10), T.ToLocalTime(), 10, 75), (ended.StartTime, ended.EndTime!.Value, ended.TotalMinutes, ended.ActivityPercent));
    }

    [Theory]
    [InlineData(299, false, false)]
    [InlineData(300, false, true)] // only the live check splits at exactly the threshold
    [InlineData(301, true, true)]
    public void SplitsAfterAGapAtTheSleepThreshold(int gapSeconds, bool recoveredSplits, bool liveSplits)
    {
        Assert.Equal(recoveredSplits, C.ShouldSplitRecoveredSession(Session(T.AddHours(-1), T), T.AddSeconds(gapSeconds), C.SleepGapThreshold));
        Assert.Equal(liveSplits, C.ShouldSplitLiveSessionAfterClockGap(T, T.AddSeconds(gapSeconds), C.SleepGapThreshold));
    }

    [Theory]
    [InlineData(0, 120, null, null, 0)] // a heartbeat after the last tick: the tick
    [InlineData(240, 60, 180, null, 180)] // idle since the last activity: that activity
    [InlineData(null, null, null, 1200, 900)] // no tick, a signal from the future: now
    [InlineData(null, null, null, null, -600)] // no signal: the start
    public void TheSleepBoundaryIsTheLastAccountedSignal(int? tick, int? heartbeat, int? activity, int? capture, int expected)
    {
        Assert.Equal(T.AddSeconds(expected), C.ResolveLiveSessionSleepBoundaryUtc(At(tick), At(heartbeat), At(activity), At(capture), T.AddSeconds(-600), T.AddSeconds(900)));
    }

    [Theory]
    [InlineData(0, null, 5.7, 5, 5)] // whole seconds; the rest carries over
    [InlineData(0, 3, 5, 2, 5)] // nothing before the session's start
    [InlineData(0, null, 300, 5, 300)] // a sleep counts one interval only
    public void ATickCountsTheWholeSecondsSinceTheLastOne(int? previous, int? started, double now, int seconds, int end)
    {
        Assert.Equal((seconds, T.AddSeconds(end)), C.ResolveActivityTick(T.AddSeconds(now), At(previous), At(started), C.TickInterval, C.SleepGapThreshold));
    }

    private static DateTime? At(int? seconds) => seconds is null ? null : T.AddSeconds(seconds.Value);

    private static ActiveSessionState Session(DateTime startedUtc, DateTime signalUtc) => new()
    {
        ClientSessionId = Guid.NewGuid(), StartedAtUtc = startedUtc, StartTime = startedUtc.ToLocalTime(),
        TotalSeconds = 600, ActiveSeconds = 600, LastHeartbeatAtUtc = signalUtc
    };

    private static PendingSessionLifecycleOperation Op(string type, ActiveSessionState session, DateTime atUtc) =>
        new() { OperationType = type, ClientSessionId = session.ClientSessionId, OccurredAtUtc = atUtc };

    private static async Task<List<TimeSession>> ServerSessionsAsync(AgentSettings settings)
    {
        using var client = new AgentApiClient(settings);
        return await client.GetSessionsAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));
    }
}
