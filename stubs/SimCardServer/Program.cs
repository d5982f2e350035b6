// Replaces the separate simulation server (not in this repo). Usage: SimCardServer <IP:port>.
// Console lines stand in for the simulator's operator panel: power 0|1, di <index> 0|1, ai <channel> <raw value>.
using System.Net;
using BRAVANIA.SimCard.Server;

if (args.Length != 1 || !IPEndPoint.TryParse(args[0], out var endPoint) || endPoint.Port == 0)
{
    Console.Error.WriteLine("usage: SimCardServer <IP:port>");
    return 1;
}

using var server = new SimCardServer(endPoint);
server.Start();
Console.WriteLine($"simulation server listening on {endPoint}");
while (Console.ReadLine() is { } line)
{
    if (line.Trim().Length > 0) Console.WriteLine(server.Card.Operate(line));
}
// Standard input closed: keep serving.
Thread.Sleep(Timeout.Infinite);
return 0;
