// Stand-in for the organisation's server, for running the agent locally. Not the real server.
// Keeps everything in memory, starting from seed.json. Start: dotnet run --project stubs -- --urls http://127.0.0.1:5080
// STUB_LATEST_VERSION, STUB_MIN_SUPPORTED_VERSION, STUB_UPDATE_MESSAGE, STUB_UPDATE_SHA256 override the update section.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 256L * 1024 * 1024); // screenshot batches after a long offline spell
var app = builder.Build();

var seedPath = new[] { Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(app.Environment.ContentRootPath, "seed.json") }
    .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("seed.json not found");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;

var gate = new object(); // guards everything below
var orgs = seed.Organizations.ToDictionary(o => o.Id);
var projects = seed.Projects.Select(p => new Project(p.Id, p.OrganizationId, p.Name)).ToList();
var tasks = seed.Projects.SelectMany(p => p.Tasks.Select(t =>
    new TaskItem { Id = t.Id, OrgId = p.OrganizationId, ProjectId = p.Id, Title = t.Title, Status = t.Status })).ToList();
var tokens = new Dictionary<string, Caller>();
var entries = new List<Entry>();
var idleEvents = new List<Owned<IdleEvent>>();
var appUsage = new List<Owned<AppUsage>>();
var invalidations = new List<Owned<Invalidation>>();
var screenshots = new List<Shot>();
string[] statuses = ["ToDo", "InProgress", "Done"];

string? Env(string name, string? fallback) =>
    Environment.GetEnvironmentVariable(name) is { } v ? (string.IsNullOrWhiteSpace(v) ? null : v.Trim()) : fallback;
var latest = Env("STUB_LATEST_VERSION", seed.Update?.LatestVersion);
var minSupported = Env("STUB_MIN_SUPPORTED_VERSION", seed.Update?.MinSupportedVersion);
var updateMessage = Env("STUB_UPDATE_MESSAGE", seed.Update?.UpdateMessage);
var installer = Encoding.UTF8.GetBytes("#!/bin/sh\n# Stand-in agent update, served by the stub server.\n" +
    $"echo \"agent update {latest ?? "(none)"} installed\" > \"${{TMPDIR:-/tmp}}/agent-update-installed.txt\"\n");
var installerSha = Env("STUB_UPDATE_SHA256", null) ?? Convert.ToHexStringLower(SHA256.HashData(installer));

// One console line per request.
app.Use(async (ctx, next) =>
{
    try { await next(); }
    finally { Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}"); }
});

// api/agent/* needs a known, unexpired bearer token; it names the employee and the organisation.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api/agent"))
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        Caller? caller = null;
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            lock (gate) if (tokens.TryGetValue(header[7..].Trim(), out var c) && c.ExpiresAt > DateTime.UtcNow) caller = c;
        if (caller is null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { code = "invalid_token", error = "A valid bearer token is required." });
            return;
        }
        ctx.Items["caller"] = caller;
    }
    await next();
});

Caller Me(HttpContext h) => (Caller)h.Items["caller"]!;
static IResult Err(int status, string code, string error) => Results.Json(new { code, error }, statusCode: status);
IResult NoEntry() => Err(404, "session_not_found", "No time entry matches that session.");
static object TaskJson(TaskItem t) => new { t.Id, t.ProjectId, t.Title, t.Status };
Entry? FindEntry(Guid employee, Guid clientSessionId, Guid? timeEntryId) => entries.FirstOrDefault(e => e.EmployeeId == employee &&
    ((clientSessionId != Guid.Empty && e.ClientSessionId == clientSessionId) || (timeEntryId is { } id && e.Id == id)));
IResult WithTask(HttpContext h, Guid id, Func<TaskItem, IResult> act)
{
    lock (gate)
        return tasks.FirstOrDefault(t => t.Id == id && t.OrgId == Me(h).OrgId) is { } t ? act(t) : Err(404, "task_not_found", "No such task.");
}
IResult Keep<T>(List<Owned<T>> list, Guid employee, IEnumerable<T> items)
{
    var added = 0;
    lock (gate)
        foreach (var item in items.Select(i => new Owned<T>(employee, i)))
            if (!list.Contains(item)) { list.Add(item); added++; } // a resent item is kept once
    return Results.Ok(new { added });
}

app.MapPost("/api/auth/agent-login", (LoginRequest? r) =>
{
    if (string.IsNullOrWhiteSpace(r?.Email) || string.IsNullOrWhiteSpace(r.Password))
        return Err(400, "missing_credentials", "Email and password are required.");
    var user = seed.Users.FirstOrDefault(u => string.Equals(u.Email, r.Email.Trim(), StringComparison.OrdinalIgnoreCase));
    if (user is null || user.Password != r.Password) return Err(401, "invalid_credentials", "Invalid email or password.");
    Guid? orgId = r.OrganizationId == Guid.Empty ? null : r.OrganizationId;
    if (orgId is null && user.Memberships.Count > 1)
        return Results.Ok(new { requiresOrganizationSelection = true,
            organizations = user.Memberships.Select(m => orgs[m.OrganizationId]).Select(o => new { o.Id, o.Name, o.Slug }) });
    var m = user.Memberships.FirstOrDefault(m => orgId is null || m.OrganizationId == orgId);
    if (m is null) return Err(403, "organization_access_denied", "This account is not a member of that organization.");
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    var expiresAt = DateTime.UtcNow.AddMinutes(seed.TokenLifetimeMinutes);
    lock (gate) tokens[token] = new Caller(m.EmployeeId, m.OrganizationId, expiresAt);
    return Results.Ok(new { requiresOrganizationSelection = false, token, expiresAt, employeeId = m.EmployeeId,
        organizationId = m.OrganizationId, organizations = Array.Empty<object>(), employeeName = user.EmployeeName });
});

app.MapGet("/downloads/agent-update.sh", () => Results.File(installer, "text/x-shellscript", "agent-update.sh"));

var api = app.MapGroup("/api/agent");

api.MapGet("/config", (HttpContext h) =>
{
    var o = orgs[Me(h).OrgId];
    var url = latest is null ? null : $"{h.Request.Scheme}://{h.Request.Host}{h.Request.PathBase}/downloads/agent-update.sh";
    return Results.Ok(new { o.ScreenshotsEnabled, o.ScreenshotIntervalMinutes, o.IdleWarnMinutes, o.AutoStopIdleMinutes,
        o.StandardWorkdayMinutes, o.SuspiciousProcessPatterns, o.SuspiciousWindowKeywords, latestVersion = latest,
        minSupportedVersion = minSupported, updateMessage, updateDownloadUrl = url, updateSha256 = url is null ? null : installerSha });
});

api.MapGet("/projects", (HttpContext h) =>
{
    lock (gate) return Results.Ok(projects.Where(p => p.OrgId == Me(h).OrgId).Select(p => new { p.Id, p.Name }).ToList());
});

api.MapPost("/projects", (HttpContext h, Body b) =>
{
    if (string.IsNullOrWhiteSpace(b.Name)) return Err(400, "missing_name", "Project name is required.");
    var p = new Project(Guid.NewGuid(), Me(h).OrgId, b.Name.Trim());
    lock (gate) projects.Add(p);
    return Results.Ok(new { p.Id, p.Name });
});

api.MapGet("/tasks", (HttpContext h) =>
{
    lock (gate) return Results.Ok(tasks.Where(t => t.OrgId == Me(h).OrgId && t.Status != "Done").Select(TaskJson).ToList());
});

api.MapPost("/tasks", (HttpContext h, Body b) =>
{
    var org = Me(h).OrgId;
    if (string.IsNullOrWhiteSpace(b.Title)) return Err(400, "missing_title", "Task title is required.");
    lock (gate)
    {
        if (!projects.Any(p => p.Id == b.ProjectId && p.OrgId == org)) return Err(404, "project_not_found", "No such project.");
        var t = new TaskItem { Id = Guid.NewGuid(), OrgId = org, ProjectId = b.ProjectId, Title = b.Title.Trim(), Status = "ToDo" };
        tasks.Add(t);
        return Results.Ok(TaskJson(t));
    }
});

api.MapPut("/tasks/{id:guid}", (HttpContext h, Guid id, Body b) => string.IsNullOrWhiteSpace(b.Title)
    ? Err(400, "missing_title", "Task title is required.")
    : WithTask(h, id, t => { t.Title = b.Title.Trim(); return Results.Ok(TaskJson(t)); }));

api.MapPost("/tasks/{id:guid}/status", (HttpContext h, Guid id, Body b) =>
    statuses.FirstOrDefault(s => s.Equals(b.Status?.Trim(), StringComparison.OrdinalIgnoreCase)) is not { } status
        ? Err(400, "invalid_status", "Status must be ToDo, InProgress or Done.")
        : WithTask(h, id, t => { t.Status = status; return Results.Ok(TaskJson(t)); }));

api.MapDelete("/tasks/{id:guid}", (HttpContext h, Guid id) => WithTask(h, id, t =>
{
    if (t.Status == "InProgress") return Err(409, "task_in_progress", "A task in progress cannot be deleted.");
    tasks.Remove(t);
    return Results.NoContent();
}));

api.MapPost("/sessions/start", (HttpContext h, LifecycleOp op) =>
{
    if (op.ClientSessionId == Guid.Empty) return Err(400, "missing_client_session_id", "clientSessionId is required.");
    var me = Me(h).EmployeeId;
    lock (gate)
    {
        var e = FindEntry(me, op.ClientSessionId, null); // a retried start gets the entry made the first time
        if (e is null)
            entries.Add(e = new Entry { Id = Guid.NewGuid(), EmployeeId = me, ClientSessionId = op.ClientSessionId,
                ProjectId = op.ProjectId, TaskItemId = op.TaskItemId, Start = op.OccurredAtUtc == default ? DateTime.UtcNow : Utc(op.OccurredAtUtc) });
        return Results.Ok(new { timeEntryId = e.Id });
    }
});

api.MapPost("/sessions/end", (HttpContext h, LifecycleOp op) =>
{
    var me = Me(h).EmployeeId;
    var at = op.OccurredAtUtc == default ? DateTime.UtcNow : Utc(op.OccurredAtUtc);
    lock (gate)
    {
        var e = FindEntry(me, op.ClientSessionId, op.TimeEntryId);
        if (e is null && op.ClientSessionId == Guid.Empty) return NoEntry();
        if (e is null) // its start never arrived (e.g. the stub was restarted): make the entry from the end alone
            entries.Add(e = new Entry { Id = Guid.NewGuid(), EmployeeId = me, ClientSessionId = op.ClientSessionId,
                ProjectId = op.ProjectId, TaskItemId = op.TaskItemId, Start = at.AddSeconds(-Math.Max(0, op.TotalSeconds)) });
        if (e.End is null) // a retried end keeps the first
        {
            e.End = at < e.Start ? e.Start : at;
            var total = op.TotalSeconds > 0 ? op.TotalSeconds : (int)(e.End.Value - e.Start).TotalSeconds;
            e.TotalSeconds = total;
            e.ActiveSeconds = op.TotalSeconds > 0 ? Math.Clamp(op.ActiveSeconds, 0, total)
                : e.ActivityTotal > 0 ? (int)Math.Round((double)total * Math.Min(e.ActivityActive, e.ActivityTotal) / e.ActivityTotal)
                : (int)Math.Round(total * (e.HeartbeatPercent ?? 0) / 100.0);
        }
        return Results.Ok(new { timeEntryId = e.Id });
    }
});

api.MapGet("/sessions", (HttpContext h, DateTime? from, DateTime? to) => // ISO 8601; bad values answer 400
{
    var (f, t, now) = (Utc(from ?? DateTime.MinValue), Utc(to ?? DateTime.MaxValue), DateTime.UtcNow);
    lock (gate)
        return Results.Ok(entries.Where(e => e.EmployeeId == Me(h).EmployeeId && e.Start <= t && (e.End ?? now) >= f).OrderBy(e => e.Start)
            .Select(e => new { e.Id, e.ClientSessionId, startTime = e.Start, endTime = e.End,
                totalMinutes = (e.End is null ? Math.Max(0, (int)(now - e.Start).TotalSeconds) : e.TotalSeconds ?? 0) / 60,
                activityPercent = e.Percent, isOpen = e.End is null }).ToList());
});

api.MapPost("/heartbeat", (HttpContext h, Heartbeat b) =>
{
    lock (gate)
    {
        var e = FindEntry(Me(h).EmployeeId, b.ClientSessionId, b.TimeEntryId);
        if (e is null) return NoEntry();
        if (e.End is null) { e.LastHeartbeatUtc = Utc(b.OccurredAtUtc); e.HeartbeatPercent = Math.Clamp(b.ActivityPercent, 0, 100); }
        return Results.Ok(new { timeEntryId = e.Id, isOpen = e.End is null });
    }
});

api.MapPost("/activities", (HttpContext h, List<Activity> items) =>
{
    int added = 0, unmatched = 0;
    lock (gate)
        foreach (var a in items)
        {
            var e = FindEntry(Me(h).EmployeeId, a.ClientSessionId, null);
            if (e is null) unmatched++;
            else if (e.ActivityKeys.Add((Utc(a.StartUtc), Utc(a.EndUtc)))) // a resent interval counts once
            {
                e.ActivityActive += Math.Max(0, a.ActiveSeconds);
                e.ActivityTotal += Math.Max(0, a.TotalSeconds);
                added++;
            }
        }
    return Results.Ok(new { added, unmatched });
});

api.MapPost("/idle", (HttpContext h, IdleEvent ev) => Keep(idleEvents, Me(h).EmployeeId, [ev]));
api.MapPost("/app-usage", (HttpContext h, List<AppUsage> items) => Keep(appUsage, Me(h).EmployeeId, items));
api.MapPost("/time-invalidations", (HttpContext h, List<Invalidation> items) => Keep(invalidations, Me(h).EmployeeId, items));

api.MapPost("/screenshots", (HttpContext h, List<ShotUpload> batch) =>
{
    var me = Me(h).EmployeeId;
    var shots = new List<Shot>();
    foreach (var s in batch)
    {
        var image = FromBase64(s.ImageBase64);
        var thumb = string.IsNullOrWhiteSpace(s.ThumbnailBase64) ? [] : FromBase64(s.ThumbnailBase64);
        if (s.Id == Guid.Empty || image is not { Length: > 0 } || thumb is null)
            return Err(400, "invalid_screenshot", "Each screenshot needs an id and base64 image data.");
        shots.Add(new Shot(s.Id, me, s.ClientSessionId, Utc(s.CapturedAtUtc), image, thumb.Length > 0 ? thumb : null));
    }
    lock (gate)
    {
        screenshots.RemoveAll(x => x.EmployeeId == me && shots.Any(s => s.Id == x.Id)); // a resent batch replaces itself
        screenshots.AddRange(shots);
    }
    return Results.Ok(new { stored = shots.Count });
});

api.MapGet("/screenshots/recent", (HttpContext h) =>
{
    lock (gate)
        return Results.Ok(screenshots.Where(s => s.EmployeeId == Me(h).EmployeeId).OrderByDescending(s => s.CapturedAtUtc).Take(6)
            .Select(s => new { s.Id, s.CapturedAtUtc, name = $"Screenshot {s.CapturedAtUtc.ToLocalTime():HH:mm}", thumbnail = s.Thumbnail ?? s.Image })
            .ToList());
});

api.MapGet("/screenshots/{id:guid}", (HttpContext h, Guid id) =>
{
    lock (gate)
        return screenshots.FirstOrDefault(s => s.Id == id && s.EmployeeId == Me(h).EmployeeId) is { } s
            ? Results.File(s.Image, "image/jpeg") : Err(404, "screenshot_not_found", "No such screenshot.");
});

// Read-only, no auth: what the agent has sent, counted per employee.
app.MapGet("/stub/state", () =>
{
    static bool Policy(IdleEvent e) => string.Equals(e.EventType, "policy_violation", StringComparison.OrdinalIgnoreCase);
    lock (gate)
        return Results.Ok(seed.Users.SelectMany(u => u.Memberships.Select(m => (u, m))).Select(x => new
        {
            x.m.EmployeeId, x.u.Email, x.u.EmployeeName, organization = orgs[x.m.OrganizationId].Name,
            entries = entries.Count(e => e.EmployeeId == x.m.EmployeeId),
            openEntries = entries.Count(e => e.EmployeeId == x.m.EmployeeId && e.End is null),
            idleEvents = idleEvents.Count(i => i.EmployeeId == x.m.EmployeeId && !Policy(i.Item)),
            policySignals = idleEvents.Count(i => i.EmployeeId == x.m.EmployeeId && Policy(i.Item)),
            appUsageSessions = appUsage.Count(a => a.EmployeeId == x.m.EmployeeId),
            screenshots = screenshots.Count(s => s.EmployeeId == x.m.EmployeeId),
            timeInvalidations = invalidations.Count(i => i.EmployeeId == x.m.EmployeeId),
        }).ToList());
});

Console.WriteLine($"Stub server (stand-in for the organisation's server), seed: {seedPath}");
app.Run();

static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);

static byte[]? FromBase64(string? s)
{
    try { return string.IsNullOrWhiteSpace(s) ? null : Convert.FromBase64String(s); }
    catch (FormatException) { return null; }
}

// The seed file
record Seed(int TokenLifetimeMinutes, UpdateSection? Update, List<Org> Organizations, List<User> Users, List<SeedProject> Projects);
record UpdateSection(string? LatestVersion, string? MinSupportedVersion, string? UpdateMessage);
record Org(Guid Id, string Name, string Slug, bool ScreenshotsEnabled, int ScreenshotIntervalMinutes, int IdleWarnMinutes,
    int AutoStopIdleMinutes, int StandardWorkdayMinutes, List<string>? SuspiciousProcessPatterns, List<string>? SuspiciousWindowKeywords);
record User(string Email, string Password, string EmployeeName, List<Membership> Memberships);
record Membership(Guid OrganizationId, Guid EmployeeId);
record SeedProject(Guid Id, Guid OrganizationId, string Name, List<SeedTask> Tasks);
record SeedTask(Guid Id, string Title, string Status);

// What is kept
record Caller(Guid EmployeeId, Guid OrgId, DateTime ExpiresAt);
record Project(Guid Id, Guid OrgId, string Name);
record Owned<T>(Guid EmployeeId, T Item);
record Shot(Guid Id, Guid EmployeeId, Guid ClientSessionId, DateTime CapturedAtUtc, byte[] Image, byte[]? Thumbnail);
class TaskItem { public Guid Id, OrgId, ProjectId; public string Title = "", Status = "ToDo"; }
class Entry
{
    public Guid Id, EmployeeId, ClientSessionId;
    public Guid? ProjectId, TaskItemId;
    public DateTime Start;
    public DateTime? End, LastHeartbeatUtc;
    public int? TotalSeconds, ActiveSeconds, HeartbeatPercent;
    public int ActivityActive, ActivityTotal;
    public HashSet<(DateTime, DateTime)> ActivityKeys = [];
    static int Pct(int active, int total) => total <= 0 ? 0 : Math.Clamp((int)Math.Round(active * 100.0 / total, MidpointRounding.AwayFromZero), 0, 100);
    public int Percent => End is not null ? Pct(ActiveSeconds ?? 0, TotalSeconds ?? 0)
        : ActivityTotal > 0 ? Pct(ActivityActive, ActivityTotal) : HeartbeatPercent ?? 0;
}

// What the agent sends
record LoginRequest(string? Email, string? Password, Guid? OrganizationId);
record Body(string? Name, string? Title, string? Status, Guid ProjectId);
record LifecycleOp(Guid ClientSessionId, Guid? TimeEntryId, Guid? ProjectId, Guid? TaskItemId,
    DateTime OccurredAtUtc, int TotalSeconds, int ActiveSeconds);
record Heartbeat(Guid ClientSessionId, Guid? TimeEntryId, DateTime OccurredAtUtc, int ActivityPercent);
record Activity(Guid ClientSessionId, DateTime StartUtc, DateTime EndUtc, int ActiveSeconds, int TotalSeconds);
record IdleEvent(bool IsIdle, DateTime OccurredAtUtc, Guid? ClientSessionId, Guid? TimeEntryId, string? EventType,
    int? IdleMinutesBeforeReset, string? SuspiciousProcessName, string? SuspiciousWindowTitle);
record AppUsage(string? ProcessName, string? AppName, string? WindowTitle, string? IconHash, DateTime StartUtc, DateTime EndUtc);
record Invalidation(Guid ClientSessionId, DateTime StartUtc, DateTime EndUtc, string? Reason);
record ShotUpload(Guid Id, Guid ClientSessionId, DateTime CapturedAtUtc, string? ImageBase64, string? ThumbnailBase64);
