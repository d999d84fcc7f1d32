using System.Diagnostics;
using System.Security.Cryptography;

namespace Agent.Services;

public sealed record PreparedAgentUpdate(string InstallerPath, string? TargetVersion);

/// <summary>
/// Downloads the installer, checks its SHA-256 and starts it.
/// </summary>
public static class AgentUpdateDownloader
{
    public static async Task<PreparedAgentUpdate> DownloadAndPrepareAsync(
        string downloadUrl,
        Action<(long BytesDownloaded, long? TotalBytes)> progress,
        string? expectedSha256,
        string? targetVersion,
        string? applicationSha256)
    {
        using var client = new HttpClient();
        using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var fileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
        var folder = Path.Combine(Path.GetTempPath(), "agent-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var installerPath = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "agent-update" : fileName);

        var totalBytes = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(installerPath))
        {
            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                downloaded += read;
                progress((downloaded, totalBytes));
            }
        }

        // The hash given for this download wins over the one the server announced.
        var expected = string.IsNullOrWhiteSpace(expectedSha256) ? applicationSha256 : expectedSha256;
        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (!string.IsNullOrWhiteSpace(expected) && !string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Directory.Delete(folder, recursive: true);
            throw new InvalidOperationException("The downloaded update failed its SHA-256 check.");
        }

        return new PreparedAgentUpdate(installerPath, targetVersion);
    }

    public static Task LaunchPreparedUpdaterAsync(PreparedAgentUpdate update)
    {
        AgentLog.Info($"Launching the update installer for version {update.TargetVersion ?? "unknown"}.");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(update.InstallerPath, File.GetUnixFileMode(update.InstallerPath) | UnixFileMode.UserExecute);
        }

        Process.Start(new ProcessStartInfo(update.InstallerPath) { UseShellExecute = OperatingSystem.IsWindows() });
        return Task.CompletedTask;
    }
}
