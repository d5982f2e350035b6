using System.Net;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.SimCard.Server;
using Plugin.Motion.TcpSimulate.Drivers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Motion.TcpSimulate.Tests;

public sealed class TestLog : ILogService
{
    public void Debug(string message) { }
    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception exception) { }
}

/// <summary>
/// An initialized card against the simulation server stand-in, started in-process on a free
/// loopback port.
/// </summary>
public abstract class CardTestBase : IDisposable
{
    protected readonly SimCardServer Server = new(new IPEndPoint(IPAddress.Loopback, 0));
    protected readonly TcpSimulateCard Card;

    static CardTestBase()
    {
        // The card's commands block pool threads while they wait; with the server in the same
        // process a small pool would make its replies queue behind them.
        ThreadPool.SetMinThreads(32, 32);
    }

    protected CardTestBase()
    {
        Server.Start();
        Card = new TcpSimulateCard(new TestLog(), 1, $"127.0.0.1:{Server.Port}");
        Assert.Equal(0, Card.Initialize());
    }

    public void Dispose()
    {
        Card.Dispose();
        Server.Dispose();
    }

    protected static void WaitUntil(Func<bool> condition, int milliseconds = 5000)
        => Assert.True(SpinWait.SpinUntil(condition, milliseconds), "condition not met in time");

    /// <summary>Lets a few 20 ms status reads pass.</summary>
    protected static void NextPolls() => Thread.Sleep(100);
}
