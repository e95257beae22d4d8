// Runs the stand-in for the SODA PLUS backend and chat-completions endpoint (not the real backend,
// not a model) until Ctrl+C. Usage: dotnet run --project stubs/FunctionsApi -- [--port N] [--keys N]
using System.Runtime.InteropServices;

int port = 7071, keys = 100;
for (int i = 0; i < args.Length; i++)
{
    bool hasValue = i + 1 < args.Length && int.TryParse(args[i + 1], out _);
    if (args[i] == "--port" && hasValue) port = int.Parse(args[++i]);
    else if (args[i] == "--keys" && hasValue) keys = int.Parse(args[++i]);
    else
    {
        Console.Error.WriteLine("Usage: FunctionsApi [--port N] [--keys N]");
        return 2;
    }
}

using var stub = new FunctionsApi.FunctionsApiStub { KeyPoolSize = keys, Log = Console.WriteLine };
stub.Start(port);
Console.WriteLine($"FunctionsApi stand-in listening on {stub.RootUrl} (key pool {keys}).");
Console.WriteLine($"  AzureFunctions:BaseUrl = {stub.BaseUrl}   chat endpoint = {stub.ChatEndpoint}");
Console.WriteLine("Press Ctrl+C to stop.");

using var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
done.Wait();
stub.Stop();
Console.WriteLine("Stopped.");
return 0;
