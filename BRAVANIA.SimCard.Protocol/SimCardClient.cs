/*
 * Runs a newline-delimited JSON request/response exchange over one TCP connection and matches each
 * reply to its caller by a request id. Connect opens the socket and starts a background receive
 * loop. Send registers a completion source in the shared pending table, writes one request line
 * and blocks until the loop completes that source, a timeout cancels it or a disconnect fails it.
 * The receive loop turns received bytes into text, and ProcessLines splits that text into lines
 * and routes each parsed response. One lock guards both the pending table and stream writes.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BRAVANIA.SimCard.Protocol;

/// <summary>
/// 模拟器 TCP 客户端
/// </summary>
public sealed class SimCardClient : IDisposable
{
    /// <summary>
    /// A null naming policy keeps property names as declared, so RequestDto's lowercase properties
    /// go out as requestId, command and payload. Unindented output escapes any newline inside
    /// strings, so each message stays on the single line the framing needs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly CancellationTokenSource _cts;
    private Task? _recvTask;
    private bool _disposed;
    private readonly object _lock = new();
    /// <summary>
    /// Maps each outstanding request id to the completion source its Send call blocks on; entries
    /// leave on reply, on Send's failure path, or all at once in DisconnectAll.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<SimCardResponse>> _pending = new();
    private readonly byte[] _recvBuffer = new byte[65536];
    private readonly StringBuilder _recvBuilder = new();
    /// <summary>
    /// One decoder for the connection keeps a multi-byte UTF-8 character that is split across two
    /// reads.
    /// </summary>
    private readonly Decoder _recvDecoder = Encoding.UTF8.GetDecoder();
    private readonly char[] _recvChars = new char[Encoding.UTF8.GetMaxCharCount(65536)];

    public SimCardClient(TcpClient tcp)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
        _cts = new CancellationTokenSource();
    }

    /// <summary>
    /// 是否已连接
    /// </summary>
    public bool Connected => _tcp.Connected;

    /// <summary>
    /// 连接到模拟器
    /// </summary>
    public static SimCardClient Connect(string host, int port, TimeSpan timeout)
    {
        var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(timeout);
        // If the timeout elapses while the blocking Connect is still running, this closes the
        // TcpClient to cut the attempt short.
        cts.Token.Register(() => tcp.Close());
        try
        {
            tcp.Connect(host, port);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }

        var client = new SimCardClient(tcp);
        client.StartReceiveLoop();
        return client;
    }

    /// <summary>
    /// 发送请求并等待响应
    /// </summary>
    public SimCardResponse Send(string command, object? payload = null, TimeSpan timeout = default)
    {
        var tcs = new TaskCompletionSource<SimCardResponse>();
        var requestId = Guid.NewGuid().ToString("N");

        lock (_lock)
        {
            // Registered before the write, so a reply that arrives right after the write already
            // finds its entry.
            _pending[requestId] = tcs;
        }

        try
        {
            var request = new RequestDto
            {
                requestId = requestId,
                command = command,
                payload = payload
            };

            var json = JsonSerializer.Serialize(request, JsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json + "\n");

            // Holding the same lock for the write keeps two concurrent Send calls from
            // interleaving their bytes on the stream.
            lock (_lock)
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }

            // 等待响应
            using var cts = timeout == default
                ? new CancellationTokenSource(TimeSpan.FromSeconds(10))
                : new CancellationTokenSource(timeout);

            // A timeout of zero equals default and also gets 10 seconds. When the timeout expires,
            // the source is cancelled and GetResult throws TaskCanceledException, which leads to
            // the catch below.
            using var reg = cts.Token.Register(() => tcs.TrySetCanceled());

            return tcs.Task.GetAwaiter().GetResult();
        }
        catch
        {
            // Any failure, whether serialization, the write, a timeout or a disconnect, drops this
            // request's entry, so ProcessLines later ignores a late reply for it.
            lock (_lock)
            {
                _pending.Remove(requestId);
            }
            throw;
        }
    }

    private void StartReceiveLoop()
    {
        _recvTask = Task.Run(async () =>
        {
            try
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    int bytesRead = await _stream.ReadAsync(_recvBuffer, _cts.Token);
                    // Zero bytes means the peer closed the stream; the pending requests fail as
                    // for a broken connection.
                    if (bytesRead == 0)
                    {
                        DisconnectAll();
                        break;
                    }

                    var chunk = new string(_recvChars, 0, _recvDecoder.GetChars(_recvBuffer, 0, bytesRead, _recvChars, 0));
                    lock (_recvBuilder)
                    {
                        _recvBuilder.Append(chunk);
                    }
                    ProcessLines();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                DisconnectAll();
            }
        }, _cts.Token);
    }

    /// <summary>
    /// Takes a snapshot of the received text, handles every complete line and keeps only the
    /// unterminated tail. For example, the text "A\nB" handles line A and leaves "B" for the next
    /// read to complete.
    /// </summary>
    private void ProcessLines()
    {
        string buffer;
        lock (_recvBuilder)
        {
            buffer = _recvBuilder.ToString();
        }

        while (true)
        {
            int idx = buffer.IndexOf('\n');
            if (idx < 0) break;

            // Trim also removes a carriage return, so CRLF-terminated lines parse the same way.
            var line = buffer[..idx].Trim();
            buffer = buffer[(idx + 1)..];

            if (string.IsNullOrEmpty(line)) continue;

            try
            {
                var resp = JsonSerializer.Deserialize<SimCardResponse>(line, JsonOptions);
                // Responses without a request id, or whose id is no longer pending, are dropped; a
                // line that fails to parse is skipped by the empty catch.
                if (resp?.RequestId != null)
                {
                    lock (_lock)
                    {
                        if (_pending.Remove(resp.RequestId, out var pendingTcs))
                        {
                            pendingTcs?.TrySetResult(resp);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // Clearing and refilling the builder works because the receive loop is the only writer. It
        // calls ProcessLines after each append, so no text can arrive between the snapshot and
        // this point.
        lock (_recvBuilder)
        {
            _recvBuilder.Clear();
            _recvBuilder.Append(buffer);
        }
    }

    private void DisconnectAll()
    {
        lock (_lock)
        {
            foreach (var pending in _pending.Values)
                pending.TrySetException(new IOException("连接已断开"));
            _pending.Clear();
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Cancelling first ends the receive loop's pending read; that loop exits without failing
        // pending requests, so they are failed here once the socket is closed.
        _cts.Cancel();
        _stream.Dispose();
        _tcp.Dispose();
        DisconnectAll();
        _cts.Dispose();
    }
}
