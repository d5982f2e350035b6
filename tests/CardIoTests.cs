/*
 * Checks that configuration applied on the card reaches the server, and that digital, analog and
 * servo values round-trip through it. A write is read back at once, and then again after NextPolls
 * has let several status reads replace the local values with the server's. That second read shows
 * the server kept the value. Values changed on the server with Operate reach the card only by
 * polling or by an explicit refresh, so they are awaited with WaitUntil.
 */
using BRAVANIA.Motion.Models;

namespace Plugin.Motion.TcpSimulate.Tests;

public class CardIoTests : CardTestBase
{
    [Fact]
    public void AxisParamsSetTheCountAndReachTheServer()
    {
        // Three params set the axis count to 3 on both sides, and the axis names reach the server
        // configuration keyed by index.
        Card.ApplyAxisParams([
            new AxisParam { Index = 0, Name = "X", MaxVelocityMmPerSec = 50 },
            new AxisParam { Index = 1, Name = "Y" },
            new AxisParam { Index = 2, Name = "Z" },
        ]);
        Assert.Equal("X", Card.GetAxisParams(0).Name);
        Assert.Equal(new Dictionary<int, string> { [0] = "X", [1] = "Y", [2] = "Z" }, Server.Card.Configuration!.AxisNames);
        Assert.Equal(3, Server.Card.Configuration.AxisCount);

        var param = new AxisParam { Index = 1, Name = "Y2" };
        // SetAxisParams stores the given object itself, and after the polls the axis count is
        // still 3, so a single-axis update leaves the count unchanged.
        Card.SetAxisParams(1, param);
        Assert.Same(param, Card.GetAxisParams(1));
        NextPolls();
        Assert.Equal(3, Card.AxisCount);
        Assert.Equal(3, Card.Axes.Count);
    }

    [Fact]
    public void ChannelNamesSetTheCountsAndReachTheServer()
    {
        // Each list's length becomes that channel count. Passing null for the analog outputs
        // leaves DaCount at 32 and AoNames null. Only channels that have a Name enter the name
        // maps, so AiNames holds index 0 alone.
        Card.ApplyChannelNames(
            [new ChannelParam { Index = 0, Name = "Start" }, new ChannelParam { Index = 1, Name = "Door" }],
            [new ChannelParam { Index = 0, Name = "Lamp" }],
            [new ChannelParam { Index = 0, Name = "Pressure" }, new ChannelParam { Index = 1 }, new ChannelParam { Index = 2 }],
            null);
        var config = Server.Card.Configuration!;
        Assert.Equal((2, 1, 3, 32), (config.DiCount, config.DoCount, config.AdCount, config.DaCount));
        Assert.Equal("Door", config.DiNames![1]);
        Assert.Equal("Lamp", config.DoNames![0]);
        Assert.Equal(new Dictionary<int, string> { [0] = "Pressure" }, config.AiNames);
        Assert.Null(config.AoNames);
        NextPolls();
        Assert.Equal((2, 1, 3, 32), (Card.DiCount, Card.DoCount, Card.AdCount, Card.DaCount));
    }

    [Fact]
    public void DigitalOutputReadsBackAndInputFollowsTheServer()
    {
        // The output reads 1 right after SetDo and again after the polls, so the server keeps the
        // value and the card does not merely cache it.
        Assert.Equal(0, Card.SetDo(3, 1));
        Assert.Equal(0, Card.GetDo(3, out var output));
        Assert.Equal(1, output);
        NextPolls();
        Card.GetDo(3, out output);
        Assert.Equal(1, output);

        Server.Card.Operate("di 5 1");
        WaitUntil(() => Card.GetDi(5, out var input) == 0 && input == 1);
    }

    [Fact]
    public void AnalogValuesAreScaledByTheChannelConfig()
    {
        // An input is read as raw * Scale + Offset, so a raw 8 gives 8 * 0.5 + 1 = 5.
        Card.ApplyAnalogCfg([new AnalogChannelCfg { Scale = 0.5, Offset = 1 }], [new AnalogChannelCfg { Scale = 2, Offset = 1 }]);

        Server.Card.Operate("ai 0 8");
        WaitUntil(() => Card.GetAd(0, out var ad) == 0 && ad == 5);

        // The output set to 5 still reads 5 after the server's values are polled, so the output
        // scaling is undone on the way back.
        Assert.Equal(0, Card.SetDa(0, 5));
        Assert.Equal(0, Card.GetDa(0, out var da));
        Assert.Equal(5, da);
        NextPolls();
        Card.GetDa(0, out da);
        Assert.Equal(5, da);
    }

    [Fact]
    public void ServoStateReadsBackFromTheServer()
    {
        // Servo state is read only after the polls, so it comes from the server and not from the
        // setter.
        Assert.Equal(0, Card.SetServo(2, 1));
        NextPolls();
        Assert.Equal(0, Card.GetServo(2, out var servo));
        Assert.Equal(1, servo);
        Assert.Equal(0, Card.SetServo(2, 0));
        NextPolls();
        Card.GetServo(2, out servo);
        Assert.Equal(0, servo);
    }

    [Fact]
    public void RefreshReadsTheServerStateAtOnce()
    {
        // Returns -1 when GetDi fails, so a failed read cannot pass for 0 or 1.
        int Di() => Card.GetDi(7, out var input) == 0 ? input : -1;

        // A status read already under way makes a refresh skip, so one more follows it when needed.
        Server.Card.Operate("di 7 1");
        Card.RefreshAxes();
        if (Di() != 1) { Thread.Sleep(1); Card.RefreshAxes(); }
        Assert.Equal(1, Di());

        Server.Card.Operate("di 7 0");
        // Refreshing a single axis also brings in the digital inputs.
        Card.RefreshAxis(0);
        if (Di() != 0) { Thread.Sleep(1); Card.RefreshAxis(0); }
        Assert.Equal(0, Di());
    }
}
