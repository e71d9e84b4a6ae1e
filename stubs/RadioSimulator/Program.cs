// Console front end for the stand-in radio: `dotnet run -- --family yaesu|kenwood|icom [--link PATH]`
// prints the CAT port path to open and logs every command the radio hears until Ctrl+C.
using RadioSimulator;

var family = "yaesu";
string? link = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--family") family = args[i + 1];
    else if (args[i] == "--link") link = args[i + 1];
}
// By default the port is linked under the temp folder with a tty name.
link ??= Path.Combine(Path.GetTempPath(), "ttyRadioSim-" + family.ToLowerInvariant());

using var radio = SimulatedRadio.Start(family, link);
radio.CommandReceived += command => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff}  {command}");
Console.WriteLine($"Simulated {family} radio ready. CAT port: {radio.PortPath}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
// A plain kill (SIGTERM) ends the same way, so the link is removed.
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
stop.Wait();
