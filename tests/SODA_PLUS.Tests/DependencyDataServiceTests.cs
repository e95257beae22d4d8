/*
 * Calls DependencyDataService.FetchDependencyDataAsync on the fixture database and reads its
 * untyped result through DependencyData.FromAnonymousObject, and checks the null it returns when
 * the server cannot be reached.
 */
using System.Net;
using System.Net.Sockets;
using SODA_PLUS_CHARTING;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS.Tests;

public class DependencyDataServiceTests(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    [Fact]
    public async Task FetchesChartDataForAnObject()
    {
        var raw = await DependencyDataService.FetchDependencyDataAsync(server.ConnectionString, "dbo.vw_CustomerOrders",
            "127.0.0.1", "SampleDb", "View", "TEST", maxDepth: 2);

        var data = DependencyData.FromAnonymousObject(raw);
        Assert.NotNull(data);
        // The view's tables are in DependsOn at level 1 and the objects that use it are in
        // DependedOnBy. A caller that has no callers of its own gets an empty Children list.
        Assert.Equal(["Customers", "Orders"], data.DependsOn!.Select(d => d.Name).Order());
        Assert.All(data.DependsOn!, d => Assert.Equal(("dbo", "Table", 1), (d.Schema, d.Type, d.Level)));
        var user = Assert.Single(data.DependedOnBy!, d => d.Name == "fn_CustomerOrders");
        Assert.Equal("Function", user.Type);
        var caller = Assert.Single(data.DependedOnBy!, d => d.Name == "usp_ProcessOrders");
        Assert.Empty(caller.Children!);
    }

    [Fact]
    public async Task UnreachableServerGivesNull()
    {
        // Port 0 asks the OS for a free port. Once the listener stops, nothing listens there, so
        // the connection fails within the 2-second timeout.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Assert.Null(await DependencyDataService.FetchDependencyDataAsync(
            $"Server=127.0.0.1,{port};User ID=sa;Password=x;Connect Timeout=2", "dbo.vw_CustomerOrders", "", "", "View", ""));
    }
}
