using Stubs.SqlServer;

namespace SODA_PLUS.Tests;

/// <summary>
/// The SQL Server stand-in over its sample catalog, started in-process on a free port.
/// </summary>
public sealed class SqlServerFixture : IDisposable
{
    private readonly SqlServerStub _server = new(SqlServerStub.SampleCatalog);

    public SqlServerFixture()
    {
        _server.Start();
    }

    public string ConnectionString => _server.ConnectionString(encrypt: true);

    public void Dispose() => _server.Dispose();
}
