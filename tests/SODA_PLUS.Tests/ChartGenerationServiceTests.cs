/*
 * Checks the graph text that ChartGenerationService writes for dependency data, and for flow and
 * architecture diagrams. Data passes nested Node objects through
 * DependencyData.FromAnonymousObject, and Lines splits the output into trimmed lines so that
 * indentation does not matter. Dependency charts declare each object once with a style class, draw
 * 'uses' edges out of the central object and draw 'used by' edges into it.
 */
using SODA_PLUS_CHARTING;

namespace SODA_PLUS.Tests;

public class ChartGenerationServiceTests
{
    private readonly ChartGenerationService _service = new();

    // The shape DependencyDataService.ConvertNode builds: leaves keep Children null.
    private static object Node(string name, string type, int level, params object[] children) => new
    {
        Schema = "dbo", Name = name, Type = type, Level = level,
        Children = children.Length == 0 ? null : children.ToList()
    };

    /// <summary>
    /// Conversion can return null, as the BrokenNode check shows, so '!' relies on these inputs
    /// being well formed.
    /// </summary>
    private static DependencyData Data(object[] downstream, object[] upstream) =>
        DependencyData.FromAnonymousObject(new
        {
            DownstreamDependencies = downstream.ToList(),
            UpstreamDependencies = upstream.ToList()
        })!;

    /// <summary>
    /// Trim also removes a trailing carriage return, so the checks hold whichever line ending the
    /// service writes.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n').Select(l => l.Trim()).ToArray();

    private sealed class BrokenNode
    {
        /// <summary>
        /// Reading Name throws, which shows that conversion survives a property that fails when
        /// read.
        /// </summary>
        public string Name => throw new InvalidOperationException();
    }

    [Fact]
    public void ChartsTheAnalyzerData()
    {
        var data = Data([Node("Orders", "Table", 1, Node("Customers", "Table", 2))], [Node("Report", "Procedure", 1)]);

        var lines = Lines(_service.GenerateDependencyChart("dbo.LoadOrders", "Procedure", data));

        Assert.Equal("graph TD", lines[0]);
        // The central id is the given name with '.' turned into '_', and its label adds the type
        // in parentheses. Other nodes are built from schema plus name.
        Assert.Contains("dbo_LoadOrders[\"dbo.LoadOrders (Procedure)\"]:::central", lines);
        Assert.Contains("dbo_Orders[\"dbo.Orders (Table)\"]:::table", lines);
        Assert.Contains("dbo_Customers[\"dbo.Customers (Table)\"]:::table", lines);
        Assert.Contains("dbo_Report[\"dbo.Report (Procedure)\"]:::procedure", lines);
        Assert.Contains("dbo_LoadOrders -->|uses| dbo_Orders", lines);
        // A level-2 object hangs off its level-1 parent, not off the central object.
        Assert.Contains("dbo_Orders -->|uses| dbo_Customers", lines);
        Assert.Contains("dbo_Report -->|used by| dbo_LoadOrders", lines);
        Assert.Equal(4, lines.Count(l => l.Contains("\"]:::")));
        Assert.Equal(["central", "table", "view", "procedure", "function", "other"],
            lines.Where(l => l.StartsWith("classDef ")).Select(l => l.Split(' ')[1]));
    }

    [Fact]
    public void SanitizesIds()
    {
        var lines = Lines(_service.GenerateDependencyChart("2024 Sales-Report!", "View", Data([Node("", "Table", 1)], [])));
        // Space, '-' and '!' each become '_', and a leading digit gets an 'N' prefix, so '2024
        // Sales-Report!' gives 'N2024_Sales_Report_'. The label keeps the raw text.
        Assert.Contains("N2024_Sales_Report_[\"2024 Sales-Report! (View)\"]:::central", lines);
        Assert.Contains("dbo_[\"dbo. (Table)\"]:::table", lines);

        lines = Lines(_service.GenerateDependencyChart("", "View", new DependencyData()));
        // An empty central name falls back to the id 'node', and empty data draws no edges.
        Assert.Contains("node[\" (View)\"]:::central", lines);
        Assert.DoesNotContain(lines, l => l.Contains("-->"));
    }

    [Fact]
    public void MapsTypeCodesToStyleClasses()
    {
        // A short type code and its full word map to the same class. Anything else, such as
        // Trigger or an empty type, maps to 'other', while labels show the raw type.
        string[] types = ["U", "table", "V", "view", "P", "Stored Procedure", "FN", "TF", "IF", "Function", "Trigger", ""];
        string[] classes = ["table", "table", "view", "view", "procedure", "procedure",
            "function", "function", "function", "function", "other", "other"];
        var data = Data(types.Select((t, i) => Node("o" + i, t, 1)).ToArray(), []);

        var lines = Lines(_service.GenerateDependencyChart("x", "P", data));

        for (int i = 0; i < types.Length; i++)
            Assert.Contains($"dbo_o{i}[\"dbo.o{i} ({types[i]})\"]:::{classes[i]}", lines);
    }

    [Fact]
    public void SharedObjectIsDeclaredOnce()
    {
        var data = Data([Node("Shared", "Table", 1)], [Node("Shared", "Table", 1)]);

        var lines = Lines(_service.GenerateDependencyChart("x", "P", data));

        // An object on both sides is declared once, but both of its edges are drawn.
        Assert.Single(lines, l => l.StartsWith("dbo_Shared["));
        Assert.Contains("x -->|uses| dbo_Shared", lines);
        Assert.Contains("dbo_Shared -->|used by| x", lines);
    }

    [Fact]
    public void SecondLevelCallersPointLikeTheFirst()
    {
        var data = Data([], [Node("vw_CustomerOrders", "View", 1, Node("usp_ProcessOrders", "Procedure", 2))]);

        foreach (var chart in new[] { _service.GenerateDependencyChart("dbo.Orders", "Table", data),
                     _service.GenerateDetailedDependencyChart("dbo.Orders", "Table", data) })
        {
            // A level-2 caller's edge goes into its level-1 node, not into the central object, in
            // both chart kinds.
            Assert.Contains("dbo_vw_CustomerOrders -->|used by| dbo_Orders", Lines(chart));
            Assert.Contains("dbo_usp_ProcessOrders -->|used by| dbo_vw_CustomerOrders", Lines(chart));
        }
    }

    [Fact]
    public void ConvertsAnonymousObjects()
    {
        var obj = DependencyObject.FromAnonymousObject(new
        {
            Schema = (string?)null, Name = "A", Type = "U", Level = 3,
            Children = new object?[] { new { Name = "B", Level = 2L }, new BrokenNode(), null }
        })!;

        Assert.Equal(("dbo", "A", "U", 3), (obj.Schema, obj.Name, obj.Type, obj.Level));
        var child = Assert.Single(obj.Children!);
        // A null Schema becomes 'dbo' and a Level given as a long reads back as 0. A node with no
        // Children property keeps null, and the child that throws and the null child are both
        // skipped.
        Assert.Equal(("dbo", "B", 0, null), (child.Schema, child.Name, child.Level, child.Children));
        // A top-level object that throws when read gives null instead of an exception.
        Assert.Null(DependencyObject.FromAnonymousObject(new BrokenNode()));
    }

    [Fact]
    public void DetailedChartShowsLabelsAndLevels()
    {
        var data = Data([Node("Orders", "Table", 1, Node("Totals", "V", 2))], [Node("Job", "Step", 4)]);

        var lines = Lines(_service.GenerateDetailedDependencyChart("Load", "Procedure", data));

        // The detailed label puts a class-specific symbol before the name and adds the type and
        // level, with the central object at level 0 (Root). The class still comes from the type
        // code, so 'V' is styled as a view.
        Assert.Contains("Load[\"🎯 Load - Type: Procedure - Level: 0 (Root)\"]:::central", lines);
        Assert.Contains("dbo_Orders[\"📊 dbo.Orders - Type: Table - Level: 1\"]:::table", lines);
        Assert.Contains("dbo_Totals[\"👁\uFE0F dbo.Totals - Type: V - Level: 2\"]:::view", lines);
        Assert.Contains("dbo_Job[\"📦 dbo.Job - Type: Step - Level: 4\"]:::other", lines);
        Assert.Contains("dbo_Orders -->|uses| dbo_Totals", lines);
        Assert.Contains("dbo_Job -->|used by| Load", lines);
    }

    [Fact]
    public void FlowAndArchitectureDiagrams()
    {
        var flow = Lines(_service.GenerateFlowDiagram(["A", "B", "C"], "Flow"));
        // An edge from each node to the next follows that node's declaration, and an empty line
        // ends the text.
        Assert.Equal(["obj1[\"A\"]", "obj1 --> obj2", "obj2[\"B\"]", "obj2 --> obj3", "obj3[\"C\"]", ""], flow[5..]);
        Assert.Equal(["flowchart LR", "", "%% Flow"], flow[..3]);

        var layers = Lines(_service.GenerateArchitectureDiagram("Sales", ["UI", "Data"]));
        // Each layer is a subgraph with one inner node, and consecutive inner nodes are linked
        // between the subgraphs.
        Assert.Equal(["subgraph Layer1[\"UI\"]", "L1[\"UI Objects\"]", "end", "L1 --> L2",
            "subgraph Layer2[\"Data\"]", "L2[\"Data Objects\"]", "end", ""], layers[5..]);

        // With no items, both diagrams are only the six-line frame.
        Assert.Equal(6, Lines(_service.GenerateFlowDiagram([])).Length);
        Assert.Equal(6, Lines(_service.GenerateArchitectureDiagram("Sales", [])).Length);
    }
}
