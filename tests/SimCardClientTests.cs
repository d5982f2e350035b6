/*
 * Tests SimCardClient's line-based JSON protocol against a TcpListener that the test answers by
 * hand. Each request arrives as one JSON line read through _requests. Each reply goes back as one
 * line with the same requestId, a success flag and a string payload. The hand-played server runs
 * on a task while Send blocks the test thread, so the test waits on that task after Send returns.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BRAVANIA.SimCard.Protocol;

namespace Plugin.Motion.TcpSimulate.Tests;

/// <summary>
/// SimCardClient against a plain loopback listener that plays the server by hand.
/// </summary>
public sealed class SimCardClientTests : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly SimCardClient _client;
    private readonly TcpClient _peer;
    private readonly StreamReader _requests;

    public SimCardClientTests()
    {
        _listener.Start();
        // Connect runs before AcceptTcpClient on the same thread; the pending connection waits in
        // the listener's backlog until it is accepted.
        _client = SimCardClient.Connect("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, TimeSpan.FromSeconds(5));
        _peer = _listener.AcceptTcpClient();
        _peer.NoDelay = true;
        _requests = new StreamReader(_peer.GetStream());
    }

    public void Dispose()
    {
        _client.Dispose();
        _peer.Dispose();
        _listener.Stop();
    }

    private JsonElement NextRequest() => JsonDocument.Parse(_requests.ReadLine()!).RootElement;

    /// <summary>
    /// The payload is interpolated as-is, so it must contain nothing that needs JSON escaping.
    /// </summary>
    private static byte[] ReplyLine(JsonElement request, string payload)
        => Encoding.UTF8.GetBytes($"{{\"requestId\":\"{request.GetProperty("requestId").GetString()}\",\"success\":true,\"payload\":\"{payload}\"}}\n");

    [Fact]
    public void ReplySplitInsideACharacterDecodesWhole()
    {
        var server = Task.Run(() =>
        {
            var bytes = ReplyLine(NextRequest(), "轴号无效");
            // The split falls just after the lead byte of that multi-byte UTF-8 character, so the
            // first write ends mid-character and the client must still decode the reply whole.
            var split = Array.IndexOf(bytes, Encoding.UTF8.GetBytes("轴")[0]) + 1;
            _peer.GetStream().Write(bytes, 0, split);
            Thread.Sleep(100);
            _peer.GetStream().Write(bytes, split, bytes.Length - split);
        });

        var response = _client.Send(SimCardCommands.Hello, null, TimeSpan.FromSeconds(5));
        server.Wait();
        Assert.True(response.Success);
        Assert.Equal("轴号无效", ((JsonElement)response.Payload!).GetString());
    }

    [Fact]
    public void SilentServerTimesOut()
    {
        var watch = Stopwatch.StartNew();
        // With no reply, Send throws an OperationCanceledException or a subclass after its 300 ms
        // timeout, and the lower bound shows it waited close to the full timeout.
        Assert.ThrowsAny<OperationCanceledException>(() => _client.Send(SimCardCommands.GetStatus, null, TimeSpan.FromMilliseconds(300)));
        Assert.InRange(watch.Elapsed, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void ServerClosingFailsTheWaitingRequestAtOnce()
    {
        var server = Task.Run(() =>
        {
            NextRequest();
            // Closing the socket must fail the pending Send with IOException well within the 10 s
            // timeout.
            _peer.Close();
        });

        var watch = Stopwatch.StartNew();
        Assert.Throws<IOException>(() => _client.Send(SimCardCommands.GetStatus, null, TimeSpan.FromSeconds(10)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        server.Wait();
    }

    [Fact]
    public void ConcurrentRequestsEachGetTheirOwnReply()
    {
        var server = Task.Run(() =>
        {
            var first = NextRequest();
            var second = NextRequest();
            // Answered in reverse order, so only the requestId can match them up.
            _peer.GetStream().Write(ReplyLine(second, second.GetProperty("command").GetString()!));
            _peer.GetStream().Write(ReplyLine(first, first.GetProperty("command").GetString()!));
        });

        // Two Sends run in parallel, and the server echoes each command back as its payload, so
        // each caller can check that the reply it got is its own.
        var answers = new[] { "getDi", "getDo" }.AsParallel().WithDegreeOfParallelism(2)
            .Select(command => (command, ((JsonElement)_client.Send(command, null, TimeSpan.FromSeconds(5)).Payload!).GetString()))
            .ToList();
        server.Wait();
        Assert.All(answers, answer => Assert.Equal(answer.command, answer.Item2));
        Assert.True(_client.Connected);
    }
}
