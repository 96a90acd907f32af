/*
 * Stand-in for the Melrivan service and for Soniox's real-time websocket, started from the command
 * line: `dotnet run --project stubs/MelrivanServer -- <port>` listens on 127.0.0.1 at that port
 * (5080 without one) until Ctrl+C. Every device starts on the unpaid free allowance; nothing here
 * changes the counts.
 */
using MelrivanServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
await using var standIn = await StandIn.StartAsync(new StandInOptions { Port = port });
Console.WriteLine($"Melrivan stand-in listening on {standIn.Address} (set MELRIVAN_SERVER to it); Ctrl+C stops it.");
await standIn.WaitForShutdownAsync();
