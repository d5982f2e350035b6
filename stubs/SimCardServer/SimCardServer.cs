// Replaces the separate simulation server (not in this repo): the TCP side, one JSON request per line.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BRAVANIA.SimCard.Server;

/// <summary>
/// 仿真服务器监听端：每个连接按顺序应答，多个连接共享同一块仿真卡。
/// </summary>
public sealed class SimCardServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _connections = [];

    public SimCardServer(IPEndPoint endPoint) => _listener = new TcpListener(endPoint);

    public SimCard Card { get; } = new();

    /// <summary>The bound port, also when started on port 0.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync();
                lock (_connections) _connections.Add(tcp);
                _ = Serve(tcp);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The listener was stopped.
        }
    }

    private async Task Serve(TcpClient tcp)
    {
        try
        {
            // Each reply goes out at once as one write, not held back to be merged with the next.
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Trim().Length > 0)
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Card.Handle(line)) + "\n"));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The client went away, or the server was stopped.
        }
        finally
        {
            lock (_connections) _connections.Remove(tcp);
            tcp.Dispose();
        }
    }

    /// <summary>Stops listening and drops every open connection.</summary>
    public void Dispose()
    {
        _listener.Stop();
        lock (_connections)
        {
            foreach (var tcp in _connections) tcp.Dispose();
        }
    }
}
