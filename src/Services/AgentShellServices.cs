using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Agent.Services;

public static class AgentIconProvider
{
    public static WindowIcon Load()
    {
        using var stream = AssetLoader.Open(new Uri("avares://Agent/Assets/branding/light_icon.png"));
        return new WindowIcon(stream);
    }
}

public enum AgentPresentationMode
{
    Max,
    Mini,
    TrayHidden
}

/// <summary>
/// Which window is on show, and which was before the agent went to the tray.
/// </summary>
public sealed class AgentPresentationState
{
    public AgentPresentationMode CurrentMode { get; private set; } = AgentPresentationMode.Max;

    public AgentPresentationMode LastNonTrayMode { get; private set; } = AgentPresentationMode.Max;

    public void SetMiniVisible() => CurrentMode = LastNonTrayMode = AgentPresentationMode.Mini;

    public void SetMaxVisible() => CurrentMode = LastNonTrayMode = AgentPresentationMode.Max;

    public void SetTrayHidden() => CurrentMode = AgentPresentationMode.TrayHidden;
}

/// <summary>
/// Keeps the agent to one instance per user: the first listens on a local socket, and a later
/// launch asks it to come forward, then exits.
/// </summary>
public sealed class SingleInstanceActivationService : IDisposable
{
    private readonly Socket _listener;
    private readonly string _socketPath;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstanceActivationService(Socket listener, string socketPath)
    {
        _listener = listener;
        _socketPath = socketPath;
        _ = Task.Run(AcceptLoopAsync);
    }

    public event Action? ActivationRequested;

    /// <summary>
    /// Answers the service when this is the first instance; null when another one was asked to
    /// come forward.
    /// </summary>
    public static SingleInstanceActivationService? TryStartPrimary(string directory)
    {
        Directory.CreateDirectory(directory);
        var socketPath = Path.Combine(directory, "agent-instance.sock");
        var endpoint = new UnixDomainSocketEndPoint(socketPath);
        var connected = false;
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.Connect(endpoint);
            connected = true;
            client.Send("activate"u8);
            return null;
        }
        catch (SocketException) when (!connected)
        {
            // Nobody listens: a socket file left by a crash is stale.
            File.Delete(socketPath);
        }
        catch (SocketException)
        {
            // The first instance took the connection and closed it before the message: it came
            // forward all the same.
            return null;
        }

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(endpoint);
        listener.Listen(4);
        return new SingleInstanceActivationService(listener, socketPath);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var client = await _listener.AcceptAsync(_stop.Token);
                ActivationRequested?.Invoke();
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException ex)
            {
                AgentLog.Error("Single-instance listener failed.", ex);
                return;
            }
        }
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        _listener.Dispose();
        File.Delete(_socketPath);
    }
}
