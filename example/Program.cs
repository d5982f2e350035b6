// Example host: does the host platform's part in starting the plug-in, and no more.
// Usage: dotnet run --project example -- <IP:port of the simulation server>
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Motion.Models;
using BRAVANIA.SimCard.Protocol;
using Plugin.Motion.TcpSimulate.Drivers;

// Runs a simulated card against the server endpoint given as the only argument. It names two axes
// and one input and one output channel, initializes the card, moves axis 0 to 10 mm and waits for
// it, then sets and reads back output 0 and closes. Step prints each return code; only a failed
// Initialize ends the run early (exit 1).
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: TcpSimulateExample <IP:port>");
    return 2;
}

IMotionCard card = new TcpSimulateCard(new ConsoleLog(), 1, args[0]) { Name = "SimCard1" };
card.ApplyAxisParams([
    new AxisParam { Index = 0, Name = "X", MaxVelocityMmPerSec = 100, AccelerationMmPerSec2 = 500, DecelerationMmPerSec2 = 500 },
    new AxisParam { Index = 1, Name = "Y", MaxVelocityMmPerSec = 100, AccelerationMmPerSec2 = 500, DecelerationMmPerSec2 = 500 },
]);
((INamedChannelMotionCard)card).ApplyChannelNames(
    [new ChannelParam { Index = 0, Name = "StartButton" }], [new ChannelParam { Index = 0, Name = "GreenLamp" }], null, null);

if (Step("Initialize", card.Initialize()) != 0) return 1;
Step("SetServo X on", card.SetServo(0, 1));
Step("AbsMove X -> 10 mm", card.AbsMove(0, 10, 0, 50, 500, 500));
var done = 0;
// Polls every 20 ms, at most 250 times (5000 ms), stopping once GetAxisDone reports non-zero; on
// timeout done stays 0 and is printed as is.
for (var waited = 0; done == 0 && waited < 5000; waited += 20)
{
    Thread.Sleep(20);
    card.GetAxisDone(0, out done);
}
card.GetPosition(0, out var position);
Console.WriteLine($"X done = {done}, position = {position} mm");
Step("SetDo GreenLamp = 1", card.SetDo(0, 1));
Step("GetDo GreenLamp", card.GetDo(0, out var lamp));
Console.WriteLine($"GreenLamp = {lamp}");
Step("Close", card.Close());
return 0;

static int Step(string what, int result)
{
    Console.WriteLine($"{what}: {result} ({SimCardErrors.GetMessage(result)})");
    return result;
}

/// <summary>
/// 控制台日志
/// </summary>
sealed class ConsoleLog : ILogService
{
    public void Debug(string message) => Console.WriteLine("[DEBUG] " + message);
    public void Info(string message) => Console.WriteLine("[INFO] " + message);
    public void Warn(string message) => Console.WriteLine("[WARN] " + message);
    /// <summary>
    /// Only the message is printed; the exception argument is dropped.
    /// </summary>
    public void Error(string message, Exception exception) => Console.WriteLine("[ERROR] " + message);
}
