// Stand-in for SQL Server: command line that serves TDS on 127.0.0.1 until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using SqlServerStandIn;

// The default port here is 14330, where SQL Server listens on 1433.
int port = 14330;
string user = "sa";
string? password = null, dataDirectory = null;
var seeds = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (i + 1 >= args.Length) return Usage($"{args[i]} needs a value.");
    var value = args[++i];
    switch (args[i - 1])
    {
        case "--port" when int.TryParse(value, out var p): port = p; break;
        case "--user": user = value; break;
        case "--password": password = value; break;
        case "--data": dataDirectory = value; break;
        case "--seed": seeds.Add(value); break;
        default: return Usage($"Unknown option or value: {args[i - 1]} {value}");
    }
}
if (password is null) return Usage("--password is required.");

StandInServer server;
try
{
    server = StandInServer.Start(user, password, port, dataDirectory, seeds);
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
using (server)
{
    using var stop = new ManualResetEventSlim();
    using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
    using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
    Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
    stop.Wait();
}
return 0;

static int Usage(string error)
{
    Console.Error.WriteLine(error);
    Console.Error.WriteLine("Usage: SqlServerStandIn --password PW [--port 14330] [--user sa] [--data DIR] [--seed FILE]...");
    return 2;
}
