// Starts the gateway stand-in: dotnet run --project stubs/DynaliteGateway -- [PORT]. Each line of hex typed
// on standard input goes, as it is, to the driver, as another panel on the bus would send it.
using System;
using System.Threading;
using Gateway;

using DynaliteGateway gateway = new DynaliteGateway(args.Length > 0 ? int.Parse(args[0]) : 12345);
gateway.start();
Console.WriteLine($"listening on 127.0.0.1:{gateway.Port}");
string line;
while ((line = Console.ReadLine()) != null)
	gateway.sendHex(line);
Thread.Sleep(Timeout.Infinite);
