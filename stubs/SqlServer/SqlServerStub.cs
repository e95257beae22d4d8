// SQL Server stand-in for tests/dev: listens on 127.0.0.1, speaks TDS 7.4 to Microsoft.Data.SqlClient, runs the SQL on SQLite.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.SqlServer;

/// <summary>
/// A SQL Server stand-in for tests and development. Load a catalog folder of .sql files, <see cref="Start"/>,
/// then connect with Microsoft.Data.SqlClient using any SQL login (see <see cref="ConnectionString"/>).
/// </summary>
public sealed class SqlServerStub : IDisposable
{
    readonly SqlEngine engine;
    readonly X509Certificate2 certificate = CreateCertificate();
    readonly ConcurrentDictionary<int, TcpClient> clients = new();
    TcpListener? listener;
    CancellationTokenSource stopping = new();
    int nextSpid = 51;

    /// <summary>The sample catalog copied next to this assembly: &lt;output&gt;/sample (from stubs/SqlServer/sample).</summary>
    public static string SampleCatalog { get; } =
        Path.Combine(Path.GetDirectoryName(typeof(SqlServerStub).Assembly.Location) ?? AppContext.BaseDirectory, "sample");

    /// <param name="catalogFolder">Folder of .sql files with CREATE TABLE/VIEW/PROCEDURE/FUNCTION batches (GO between them).</param>
    /// <param name="databaseName">A three-part name in this database (Db.dbo.x) counts as a local reference.</param>
    /// <param name="serverName">What @@SERVERNAME answers.</param>
    public SqlServerStub(string catalogFolder, string databaseName = "SampleDb", string serverName = "SQLSTUB", Action<string>? log = null)
    {
        CatalogFolder = Path.GetFullPath(catalogFolder);
        if (!Directory.Exists(CatalogFolder)) throw new DirectoryNotFoundException($"No catalog folder at {CatalogFolder}");
        ServerName = serverName;
        Log = log;
        engine = new SqlEngine(Catalog.Load(CatalogFolder, databaseName), serverName, log);
    }

    public string CatalogFolder { get; }
    public string ServerName { get; }
    public Action<string>? Log { get; }

    /// <summary>The bound TCP port once started, else 0.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free one. Returns the bound port.</summary>
    public int Start(int port = 0)
    {
        if (listener != null) return Port;
        stopping = new CancellationTokenSource();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync(listener, stopping.Token);
        return Port;
    }

    /// <summary>A SqlClient connection string for this stand-in (SQL login sa; any name and password work).</summary>
    public string ConnectionString(string database = "SampleDb", bool encrypt = false) =>
        $"Server=127.0.0.1,{Port};Database={database};User ID=sa;Password=stub;Encrypt={encrypt};TrustServerCertificate=True";

    async Task AcceptAsync(TcpListener server, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            int spid = Interlocked.Increment(ref nextSpid);
            clients[spid] = client;
            _ = Task.Run(async () =>
            {
                try
                {
                    client.NoDelay = true;
                    await new TdsSession(client.GetStream(), engine, certificate, ServerName, spid).RunAsync(ct);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    Log?.Invoke($"connection {spid} ended: {e.GetType().Name}: {e.Message}");
                }
                catch (Exception) { }
                finally
                {
                    clients.TryRemove(spid, out _);
                    client.Dispose();
                }
            });
        }
    }

    /// <summary>Stops listening and drops open connections; <see cref="Start"/> may be called again.</summary>
    public void Stop()
    {
        if (listener == null) return;
        stopping.Cancel();
        listener.Stop();
        listener = null;
        Port = 0;
        foreach (var client in clients.Values) client.Dispose();
    }

    public void Dispose()
    {
        Stop();
        engine.Dispose();
        certificate.Dispose();
    }

    // Self-signed, made at start; clients connect with TrustServerCertificate=True.
    static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Round trip through PFX so the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
