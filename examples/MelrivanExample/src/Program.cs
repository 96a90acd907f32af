/*
 * Runs the libraries end to end on this machine: starts the stand-in Melrivan server in-process,
 * plays a WAV file as the other side of a call into an InterviewSession, and prints the
 * transcript lines and the answers the session writes, then the plan.
 *   usage: MelrivanExample <call.wav> [model-folder]
 */
using Melrivan.Core;
using Melrivan.Example;
using MelrivanServer;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: MelrivanExample <call.wav> [model-folder]");
    return 2;
}

await using var server = await StandIn.StartAsync();
var settings = new Settings();
var api = new MelrivanApi(server.Address, new MemorySecrets());
var listener = new WavListener(api, settings, args[0], args.Length > 1 ? args[1] : null);
var gate = new object();
var session = new InterviewSession(settings, api, listener, a => { lock (gate) a(); });

var printedLines = 0;
var printed = new HashSet<Guid>();
session.Changed += () =>
{
    lock (gate)
    {
        for (; printedLines < session.Lines.Count; printedLines++)
            Console.WriteLine($"{session.Lines[printedLines].Speaker}: {session.Lines[printedLines].Text}");
        foreach (var a in session.Answers.Where(a => a.Done && printed.Add(a.Id)))
            Console.WriteLine($"\n[{a.Ask}] {a.Question}\n{a.Error ?? HiddenLines.Strip(a.Text)}\n");
    }
};

await session.StartAsync();
if (session.State == SessionState.Failed) { Console.Error.WriteLine(session.StateMessage); return 1; }
await listener.Played;
// The last words settle and their answers are written.
await Task.Delay(3000);
while (session.Answers.Any(a => !a.Done)) await Task.Delay(200);
await session.StopAsync();
await Task.Delay(500);
Console.WriteLine(session.Plan?.Summary ?? session.PlanMessage);
return 0;
