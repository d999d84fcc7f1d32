/*
 * Tests how the agent downloads an update installer from a stub server, checks it against a
 * SHA-256 hash and reports progress, and how version strings are compared. The first class calls
 * the downloader directly with hashes computed from the served bytes. The second class runs a
 * coordinator against a server that announces a newer version. It then downloads the installer
 * that the coordinator offers.
 */
using System.Security.Cryptography;
using Agent.Services;

namespace Agent.Tests;

public sealed class UpdateTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private string InstallerUrl => server.BaseUrl + "/downloads/agent-update.sh";

    [Fact]
    public async Task DownloadWithTheRightHashPreparesTheInstallerWithProgress()
    {
        using var client = new HttpClient();
        var served = await client.GetByteArrayAsync(InstallerUrl);
        var progress = new List<(long BytesDownloaded, long? TotalBytes)>();

        // Null is passed as the given hash, so the lowercase hex hash is checked only as the
        // announced one.
        var prepared = await AgentUpdateDownloader.DownloadAndPrepareAsync(
            InstallerUrl, progress.Add, null, "1.1.0", Convert.ToHexStringLower(SHA256.HashData(served)));

        Assert.Equal(served, await File.ReadAllBytesAsync(prepared.InstallerPath));
        Assert.Equal("agent-update.sh", Path.GetFileName(prepared.InstallerPath));
        Assert.Equal("1.1.0", prepared.TargetVersion);
        // The final progress report must show the full length both as downloaded and as the total,
        // so the total size is known.
        Assert.Equal((served.Length, served.Length), progress[^1]);
        // The installer sits in its own folder, so the whole folder is removed.
        Directory.Delete(Path.GetDirectoryName(prepared.InstallerPath)!, recursive: true);
    }

    [Theory]
    [InlineData(false)] // the hash the server announced is wrong
    [InlineData(true)] // a wrong hash given for the download wins over the right one announced
    public async Task DownloadWithAWrongHashThrowsAndLeavesNoFile(bool givenForTheDownload)
    {
        using var client = new HttpClient();
        var rightHash = Convert.ToHexString(SHA256.HashData(await client.GetByteArrayAsync(InstallerUrl)));
        // When true, the pair is ("00", right hash); when false, it is (null, "00"). Either way,
        // the hash that gets used is wrong.
        var (given, announced) = givenForTheDownload ? ("00", rightHash) : ((string?)null, "00");
        var before = UpdateFolders();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AgentUpdateDownloader.DownloadAndPrepareAsync(InstallerUrl, _ => { }, given, "1.1.0", announced));

        // Only folders that are new since the snapshot count, so a failed download must remove its
        // temporary folder.
        Assert.Empty(UpdateFolders().Except(before));
    }

    [Theory]
    [InlineData("1.1.0", "1.0.0", true)]
    [InlineData("1.0.10", "1.0.9", true)] // numbers, not text
    [InlineData("2.0", "1.9.9", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0", "1.0.0", false)]
    [InlineData("1.0.0.0", "1.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData(null, "1.0.0", false)]
    [InlineData("latest", "1.0.0", false)]
    public void ANewerVersionIsComparedByNumber(string? candidate, string current, bool expected)
    {
        Assert.Equal(expected, AgentCoordinator.IsNewerVersion(candidate, current));
    }

    private static string[] UpdateFolders() => Directory.GetDirectories(Path.GetTempPath(), "agent-update-*");
}

/// <summary>
/// Under these values the test below expects the update to be offered and also required.
/// </summary>
public sealed class OutdatedAgentServerFixture() : StubServerFixture(new Dictionary<string, string>
{
    ["STUB_LATEST_VERSION"] = "1.1.0",
    ["STUB_MIN_SUPPORTED_VERSION"] = "1.0.1"
});

public sealed class UpdateNoticeTests(OutdatedAgentServerFixture server) : IClassFixture<OutdatedAgentServerFixture>
{
    [Fact]
    public async Task AnAnnouncedVersionIsOfferedAndRequiredAndItsInstallerPassesTheAnnouncedHash()
    {
        using var harness = new CoordinatorHarness();
        var settings = await server.SignInAsync("ana@example.com", "secret1");
        harness.SettingsStore.Save(settings);

        await harness.Coordinator.InitializeAsync();

        using var client = new AgentApiClient(settings, _ => { });
        var announcedHash = (await client.GetConfigAsync())!.UpdateSha256;
        var snapshot = harness.Last!;
        Assert.True(snapshot.IsUpdateAvailable);
        Assert.True(snapshot.IsUpdateBlocked);
        Assert.Equal("1.1.0", snapshot.LatestVersion);
        var prepared = await AgentUpdateDownloader.DownloadAndPrepareAsync(
            snapshot.UpdateDownloadUrl!, _ => { }, null, "1.1.0", announcedHash);
        Assert.Contains("1.1.0", await File.ReadAllTextAsync(prepared.InstallerPath));
        Directory.Delete(Path.GetDirectoryName(prepared.InstallerPath)!, recursive: true);
    }
}
