// Stand-in for the Claude Messages API and the licence server's API: starts StandInServer on
// 127.0.0.1 at the port given on the command line (0 or none: a free port) until Ctrl+C.
using MeridianMail.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = StandInServer.Start(port);
Console.WriteLine($"Stand-in server listening on {server.BaseUrl}");
Console.WriteLine($"  ANTHROPIC_BASE_URL={server.BaseUrl}  ANTHROPIC_API_KEY=<any text>  MERIDIAN_LICENSE_API_URL={server.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
