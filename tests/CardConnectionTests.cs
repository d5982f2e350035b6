/*
 * Checks how TcpSimulateCard parses its address, connects and closes, and which guard codes it
 * returns. CardAddressTests builds cards directly with no server, so only construction,
 * unsupported calls and the error mapper run there. CardConnectionTests inherits from CardTestBase
 * a card already initialized against an in-process server. Its guard test changes server state
 * through Operate command strings and finally disposes the server, then waits on the card's polled
 * status before asserting.
 */
using System.Net;
using System.Net.Sockets;
using BRAVANIA.Motion.Enums;
using BRAVANIA.SimCard.Protocol;
using Plugin.Motion.TcpSimulate.Drivers;

namespace Plugin.Motion.TcpSimulate.Tests;

public class CardAddressTests
{
    /// <summary>
    /// Each address lacks a usable host and port: it is empty, has no port, has port 0, or has a
    /// port above 65535, and the constructor itself throws.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("127.0.0.1")]
    [InlineData("127.0.0.1:0")]
    [InlineData("127.0.0.1:70000")]
    public void BadAddressThrows(string address)
        => Assert.Throws<InvalidOperationException>(() => new TcpSimulateCard(new TestLog(), 1, address));

    [Fact]
    public void InitializeFailsWhenNothingListens()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener at once leaves
        // a port number on which nothing listens, so the connect fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var card = new TcpSimulateCard(new TestLog(), 1, $"127.0.0.1:{port}");
        // A failed Initialize returns -1 and leaves the card uninitialized, and GetStatus also
        // reports -1 in that state.
        Assert.Equal(-1, card.Initialize());
        Assert.False(card.IsInitialized);
        Assert.Equal(-1, card.GetStatus());
    }

    [Fact]
    public void TorqueIsNotSupportedAndOnlyNoneControlModeIsAccepted()
    {
        // The card is never initialized, so every result here comes from the card itself: the
        // torque calls give -4001, and SetControlMode accepts only MotionCtrlMode.None.
        using var card = new TcpSimulateCard(new TestLog(), 1, "127.0.0.1:5020");
        Assert.Equal(-4001, card.StartTorqueControl(0, 10));
        Assert.Equal(-4001, card.ChangeTorque(0, 10));
        Assert.Equal(-4001, card.GetTorque(0, out _));
        Assert.Equal(0, card.SetControlMode(0, MotionCtrlMode.None));
        Assert.Equal(-4001, card.SetControlMode(0, (MotionCtrlMode)1));
        Assert.Equal(0, card.GetControlMode(0, out var mode));
        Assert.Equal(MotionCtrlMode.None, mode);
        // An out-of-range axis gives -1 rather than -4001, so the axis range is checked before the
        // unsupported-feature result.
        Assert.Equal(-1, card.StartTorqueControl(card.AxisCount, 10));
    }

    [Fact]
    public void ErrorCodesMapAndDescribe()
    {
        using var card = new TcpSimulateCard(new TestLog(), 1, "127.0.0.1:5020");
        Assert.Equal("TcpSimulate", card.ErrorMapper.Vendor);
        // Each raw code is checked through both the card's ErrorMapper and
        // SimCardErrors.GetMessage. The code 5 is not in the table, so it maps to Unknown and its
        // message carries the raw value in parentheses.
        var expected = new Dictionary<int, (MotionErrorCode Code, string Message)>
        {
            [0] = (MotionErrorCode.Ok, "成功"),
            [-1001] = (MotionErrorCode.DriverNotReady, "板卡未上电"),
            [-1002] = (MotionErrorCode.CommTimeout, "板卡未连接"),
            [-2001] = (MotionErrorCode.NotConnected, "轴号无效"),
            [-2002] = (MotionErrorCode.ProtocolError, "索引无效"),
            [-2003] = (MotionErrorCode.ProtocolError, "参数无效"),
            [-3001] = (MotionErrorCode.HardLimitHit, "运动命令失败"),
            [-4001] = (MotionErrorCode.MotionTimeout, "功能不支持"),
            [-9999] = (MotionErrorCode.Unknown, "内部错误"),
            [5] = (MotionErrorCode.Unknown, "未知错误(5)"),
        };
        foreach (var (raw, (code, message)) in expected)
        {
            Assert.Equal(code, card.ErrorMapper.Map(raw));
            Assert.Equal(message, SimCardErrors.GetMessage(raw));
        }
    }
}

public class CardConnectionTests : CardTestBase
{
    [Fact]
    public void ConnectsAndCloses()
    {
        Assert.True(Card.IsInitialized);
        Assert.Equal(0, Card.GetStatus());
        // After Close, commands are refused with -1001, and a second Close still returns 0.
        Assert.Equal(0, Card.Close());
        Assert.False(Card.IsInitialized);
        Assert.Equal(-1, Card.GetStatus());
        Assert.Equal(-1001, Card.SetDo(0, 1));
        Assert.Equal(0, Card.Close());
    }

    [Fact]
    public void GuardsRejectOutOfRangeUnpoweredAndDisconnected()
    {
        // An index equal to the matching count, or a negative index, is rejected with -1.
        Assert.Equal(-1, Card.AbsMove(Card.AxisCount, 1, 0, 10, 0, 0));
        Assert.Equal(-1, Card.SetDo(Card.DoCount, 1));
        Assert.Equal(-1, Card.GetDi(-1, out _));
        Assert.Equal(-1, Card.GetAd(Card.AdCount, out _));
        Assert.Equal(-1, Card.SetDa(Card.DaCount, 1));

        // This second card on the same server is never initialized and answers -1001, the same
        // code an unpowered card gives.
        using (var fresh = new TcpSimulateCard(new TestLog(), 2, $"127.0.0.1:{Server.Port}"))
            Assert.Equal(-1001, fresh.SetServo(0, 1));

        // The card sees power off only through its periodic status read, so the test waits for
        // GetStatus to turn -1 before it expects -1001 from commands.
        Server.Card.Operate("power 0");
        WaitUntil(() => Card.GetStatus() == -1);
        Assert.Equal(-1001, Card.SetDo(0, 1));
        Assert.Equal(-1001, Card.AbsMove(0, 1, 0, 10, 0, 0));
        Server.Card.Operate("power 1");
        WaitUntil(() => Card.GetStatus() == 0);
        Assert.Equal(0, Card.SetDo(0, 1));

        Server.Dispose();
        // The first status read after the close times out; the next one finds the connection broken.
        WaitUntil(() => Card.GetStatus() == -1);
        // The pause lets the broken connection be noticed, after which commands return -1002
        // instead of -1001.
        Thread.Sleep(200);
        Assert.Equal(-1002, Card.AxisStop(0, 0));
    }
}
