using System.Text.Json;
using Agent.Models;

namespace Agent.Services;

/// <summary>
/// Reads and writes one JSON file; a missing or unreadable file reads as null.
/// </summary>
public class JsonFileStore<T> where T : class
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly object _sync = new();

    public JsonFileStore(string path)
    {
        FilePath = path;
    }

    public string FilePath { get; }

    public T? Load()
    {
        try
        {
            lock (_sync)
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), Options) : null;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            AgentLog.Error($"Failed reading {Path.GetFileName(FilePath)}.", ex);
            return null;
        }
    }

    public void Save(T value)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the file and moved over it, so a crash never leaves half a file.
            var temporaryPath = FilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, Options));
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
    }

    public void Delete()
    {
        lock (_sync)
        {
            File.Delete(FilePath);
        }
    }
}

public sealed class AgentSettingsStore(string directory) : JsonFileStore<AgentSettings>(Path.Combine(directory, "settings.json"));

public sealed class AgentStateStore(string directory) : JsonFileStore<AgentPendingState>(Path.Combine(directory, "pending-state.json"));
