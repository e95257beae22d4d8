/*
 * Runs DependencyAnalyzerViewModel against the sample database of the SQL Server fixture, which
 * IClassFixture shares across the class. LoadAsync builds a view model for one object and loads
 * its dependencies to a given depth. The facts then check the root, the downstream tree, upstream
 * callers, fetched definitions, call order, depth and cycle limits, and cross-database or
 * linked-server leaves.
 */
using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS.Tests;

public class DependencyAnalyzerViewModelTests(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    /// <summary>
    /// A depth of 2 reaches the tables behind a referenced view.
    /// </summary>
    private async Task<DependencyAnalyzerViewModel> LoadAsync(string fullName, int maxDepth = 2)
    {
        var viewModel = new DependencyAnalyzerViewModel(server.ConnectionString, new ObjectInfo { FullName = fullName });
        await viewModel.LoadDependenciesAsync(maxDepth);
        return viewModel;
    }

    /// <summary>
    /// Assert.Single fails on zero matches or on several, so duplicates among siblings are caught.
    /// </summary>
    private static DependencyNode Find(IEnumerable<DependencyNode> nodes, string fullName) =>
        Assert.Single(nodes, n => n.FullName == fullName);

    [Fact]
    public async Task AnalyzesTheCallingProcedure()
    {
        var viewModel = await LoadAsync("dbo.usp_ProcessOrders");

        var root = Assert.Single(viewModel.RootNodes);
        Assert.Equal(("usp_ProcessOrders", "dbo", "Procedure", 0), (root.Name, root.Schema, root.Type, root.Level));

        var downstream = viewModel.DownstreamDependencies;
        // Order sorts the names so the check ignores the order they are returned in; every direct
        // reference sits at level 1 under the root.
        Assert.Equal(["dbo.fn_OrderTotal", "dbo.Orders", "dbo.usp_LogActivity", "dbo.vw_CustomerOrders"],
            downstream.Select(n => n.FullName).Order());
        Assert.All(downstream, n => Assert.Equal((1, root), (n.Level, n.Parent)));
        Assert.Equal("Function", Find(downstream, "dbo.fn_OrderTotal").Type);
        Assert.Equal("Table", Find(downstream, "dbo.Orders").Type);
        var view = Find(downstream, "dbo.vw_CustomerOrders");
        Assert.Equal("View", view.Type);
        // Orders appears both here and directly under the root, so the tree is not deduplicated
        // across branches.
        Assert.Equal(["dbo.Customers", "dbo.Orders"], view.Children.Select(n => n.FullName).Order());
        Assert.All(view.Children, n => Assert.Equal((2, "Table", view), (n.Level, n.Type, n.Parent)));
        Assert.Empty(viewModel.UpstreamDependencies);

        var callee = await LoadAsync("dbo.usp_LogActivity");
        var caller = Assert.Single(callee.UpstreamDependencies);
        Assert.Equal(("dbo.usp_ProcessOrders", "Procedure", 1), (caller.FullName, caller.Type, caller.Level));

        await viewModel.FetchDetailsAsync(root);
        Assert.StartsWith("CREATE PROCEDURE dbo.usp_ProcessOrders", viewModel.Details);
        Assert.Contains("EXEC dbo.usp_LogActivity", viewModel.Details);

        // The call order starts at the root and lists each object once, even though Orders occurs
        // twice in the tree. It puts the view before its table and the logging procedure before
        // its log table.
        await viewModel.GenerateCallOrderAsync();
        var order = viewModel.OrderedDependencies.Select(n => n.FullName).ToList();
        Assert.Equal("dbo.usp_ProcessOrders", order[0]);
        Assert.Equal(order.Distinct(), order);
        Assert.Equal(8, order.Count);
        Assert.True(order.IndexOf("dbo.vw_CustomerOrders") < order.IndexOf("dbo.Customers"));
        Assert.True(order.IndexOf("dbo.usp_LogActivity") < order.IndexOf("dbo.ActivityLog"));
    }

    [Fact]
    public async Task StopsAtTheDepthLimitAndAtObjectsAlreadyOnThePath()
    {
        var shallow = await LoadAsync("dbo.usp_ProcessOrders", maxDepth: 1);
        Assert.Equal(4, shallow.DownstreamDependencies.Count);
        Assert.All(shallow.DownstreamDependencies, n => Assert.Empty(n.Children));
        await shallow.GenerateCallOrderAsync();
        // Reloading clears the call order that was generated from the earlier load.
        await shallow.LoadDependenciesAsync(maxDepth: 2);
        Assert.Empty(shallow.OrderedDependencies);

        var cycle = await LoadAsync("dbo.usp_PingA", maxDepth: 5);
        var pingB = Assert.Single(cycle.DownstreamDependencies);
        Assert.Equal("dbo.usp_PingB", pingB.FullName);
        var backToA = Assert.Single(pingB.Children);
        // Expansion stops at an object already on the path: A reappears under B at level 2 as a
        // leaf, even with a depth of 5.
        Assert.Equal(("dbo.usp_PingA", 2), (backToA.FullName, backToA.Level));
        Assert.Empty(backToA.Children);
        Assert.Equal("dbo.usp_PingB", Assert.Single(cycle.UpstreamDependencies).FullName);
    }

    [Fact]
    public async Task OtherDatabasesAndLinkedServersAreLeavesWithoutDefinition()
    {
        var viewModel = await LoadAsync("dbo.usp_LogActivity", maxDepth: 5);

        var archive = Find(viewModel.DownstreamDependencies, "dbo.ActivityLog");
        // An object in another database is flagged and is not expanded.
        Assert.True(archive.IsCrossDb);
        Assert.False(archive.IsLinkedServer);
        Assert.Empty(archive.Children);
        var linked = Find(viewModel.DownstreamDependencies, "dbo.usp_Notify");
        Assert.True(linked.IsLinkedServer);

        // Setting Details first shows that fetching for a cross-database node replaces the old
        // text with null.
        viewModel.Details = "previous";
        await viewModel.FetchDetailsAsync(archive);
        Assert.Null(viewModel.Details);
    }

    [Fact]
    public async Task UnknownObjectsAndTablesHaveNoTreeOrDefinition()
    {
        // An unknown name gives an empty tree instead of an exception.
        var unknown = await LoadAsync("dbo.usp_DoesNotExist");
        Assert.Empty(unknown.RootNodes);
        Assert.Empty(unknown.DownstreamDependencies);

        var table = await LoadAsync("dbo.Orders");
        await table.FetchDetailsAsync(table.RootNodes.Single());
        // A table has no definition text, so Details stays null.
        Assert.Null(table.Details);
        Assert.Contains("dbo.vw_CustomerOrders", table.UpstreamDependencies.Select(n => n.FullName));
    }
}
