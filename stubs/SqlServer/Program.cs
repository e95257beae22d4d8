// SQL Server stand-in for tests/dev. Usage:
//   dotnet run --project stubs/SqlServer -- [--port 14330] [--catalog stubs/SqlServer/sample]
// Listens on 127.0.0.1 until Ctrl+C.
using Stubs.SqlServer;

// The default port is 14330, not SQL Server's usual 1433, so a client must name it in its
// connection string.
int port = 14330;
string catalog = "stubs/SqlServer/sample";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--catalog": catalog = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}; use --port N --catalog FOLDER"); return 2;
    }
}
if (!Directory.Exists(catalog) && !args.Contains("--catalog")) catalog = SqlServerStub.SampleCatalog;

using var stub = new SqlServerStub(catalog, log: Console.Error.WriteLine);
stub.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{stub.Port} (catalog {stub.CatalogFolder}); Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
stub.Stop();
return 0;
