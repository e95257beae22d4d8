/*
 * Loads, for one SQL Server object, the tree of objects it references and the tree of objects that
 * reference it, its definition text and a call order, into collections a view can bind to.
 * LoadDependenciesAsync must run first, because GenerateCallOrderAsync only walks RootNodes and
 * DownstreamDependencies. Every tree query goes through ReadNodesAsync, which turns rows into (id,
 * DependencyNode) pairs. FetchDetailsAsync opens its own connection and only sets Details.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using SODA_PLUS_DEPENDENCIES.Models;

namespace SODA_PLUS_DEPENDENCIES.Services;

/// <summary>
/// Loads an object's dependency trees, definitions and call order from SQL Server's catalog views.
/// Exceptions reach the caller.
/// </summary>
public class DependencyAnalyzerViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// OBJECT_ID gives NULL for an unknown name, so no row comes back and LoadDependenciesAsync
    /// stops with all collections empty.
    /// </summary>
    private const string FindObjectSql = @"
SELECT o.object_id, s.name, o.name, o.type
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.object_id = OBJECT_ID(@fullName)";

    // Columns 0-3 as in FindObjectSql; unresolved references keep the names written in the code.
    private const string DownstreamSql = @"
SELECT d.referenced_id, ISNULL(s.name, d.referenced_schema_name), ISNULL(o.name, d.referenced_entity_name), o.type,
       d.referenced_server_name, d.referenced_database_name
FROM sys.sql_expression_dependencies d
LEFT JOIN sys.objects o ON o.object_id = d.referenced_id
LEFT JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE d.referencing_id = @objectId";

    /// <summary>
    /// The inner joins drop referencing rows that have no sys.objects entry. The query also returns
    /// no server or database columns, so upstream nodes are never flagged cross-database or
    /// linked-server.
    /// </summary>
    private const string UpstreamSql = @"
SELECT o.object_id, s.name, o.name, o.type
FROM sys.sql_expression_dependencies d
JOIN sys.objects o ON o.object_id = d.referencing_id
JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE d.referenced_id = @objectId";

    /// <summary>
    /// OBJECT_DEFINITION gives NULL for tables and unknown names.
    /// </summary>
    private const string DefinitionSql = "SELECT OBJECT_DEFINITION(OBJECT_ID(@fullName))";

    private readonly string _connectionString;
    private readonly ObjectInfo _objectInfo;
    private string? _details;
    private string _codeSearchText = string.Empty;

    public DependencyAnalyzerViewModel(string connectionString, ObjectInfo objectInfo)
    {
        _connectionString = connectionString;
        _objectInfo = objectInfo;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Holds at most the one analysed object; its downstream and upstream trees are kept in the
    /// next two collections, not as its Children.
    /// </summary>
    public ObservableCollection<DependencyNode> RootNodes { get; } = new();
    public ObservableCollection<DependencyNode> DownstreamDependencies { get; } = new();
    public ObservableCollection<DependencyNode> UpstreamDependencies { get; } = new();
    public ObservableCollection<DependencyNode> OrderedDependencies { get; } = new();

    public string? Details
    {
        get => _details;
        set
        {
            if (_details != value)
            {
                _details = value;
                OnPropertyChanged();
            }
        }
    }

    public string CodeSearchText
    {
        get => _codeSearchText;
        set
        {
            if (_codeSearchText != value)
            {
                // Null is stored as the empty string. The comparison runs before this line, so
                // assigning null over an already empty text still raises PropertyChanged.
                _codeSearchText = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The one mapping from sys.objects.type to the type words the program compares with.
    /// </summary>
    public static string MapObjectType(string? typeCode) => typeCode?.Trim().ToUpperInvariant() switch
    {
        null or "" => "Unknown",
        "U" => "Table",
        "V" => "View",
        "P" or "PC" or "X" => "Procedure",
        "FN" or "IF" or "TF" or "FS" or "FT" or "AF" => "Function",
        "TR" => "Trigger",
        "SN" => "Synonym",
        "SO" => "Sequence",
        var other => other
    };

    /// <summary>
    /// Finds the object by its FullName and loads what it uses (downstream) and what uses it
    /// (upstream), each down to maxDepth levels. An object is not expanded again on its own path.
    /// </summary>
    public async Task LoadDependenciesAsync(int maxDepth = 2)
    {
        // All four collections are cleared first, so a reload for a name that no longer resolves
        // leaves them empty instead of showing the previous object.
        RootNodes.Clear();
        DownstreamDependencies.Clear();
        UpstreamDependencies.Clear();
        OrderedDependencies.Clear();

        using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // The root is read at level 0 with no parent. Its query has only four columns, so it is
        // never flagged cross-database or linked-server.
        var found = await ReadNodesAsync(connection, FindObjectSql, "@fullName", _objectInfo.FullName, null, 0);
        if (found.Count == 0)
            return;

        // The root row comes from sys.objects, whose object_id is never NULL; the ! relies on
        // this.
        var (rootId, root) = found[0];
        RootNodes.Add(root);
        // The root's id starts the path, so a cycle back to it is shown but not expanded: if A
        // uses B and B uses A, A appears once more under B, as a leaf. The same set serves the
        // upstream walk, since LoadTreeAsync removes every id it adds, leaving only the root
        // between the two calls.
        var path = new HashSet<int> { rootId!.Value };
        // Direct references are level 1. With the default maxDepth of 2 they get one level of
        // children, and level-2 nodes stay leaves.
        foreach (var node in await LoadTreeAsync(connection, DownstreamSql, rootId.Value, root, 1, maxDepth, path))
            DownstreamDependencies.Add(node);
        foreach (var node in await LoadTreeAsync(connection, UpstreamSql, rootId.Value, root, 1, maxDepth, path))
            UpstreamDependencies.Add(node);
    }

    /// <summary>
    /// Reads the rows for objectId, then recurses depth-first into each kept child, filling that
    /// node's Children before moving to its next sibling. All queries share the caller's open
    /// connection. ReadNodesAsync has disposed its reader before the recursion issues the next
    /// command, so only one reader is open at a time.
    /// </summary>
    private async Task<List<DependencyNode>> LoadTreeAsync(SqlConnection connection, string sql, int objectId,
        DependencyNode parent, int level, int maxDepth, HashSet<int> path)
    {
        var rows = await ReadNodesAsync(connection, sql, "@objectId", objectId, parent, level);
        var nodes = new List<DependencyNode>();
        foreach (var (id, node) in rows)
        {
            // A row is skipped when its FullName (exact, case-sensitive) and cross-database flag
            // match a sibling already kept. The same name inside and outside the database counts
            // as two nodes.
            if (nodes.Any(n => n.FullName == node.FullName && n.IsCrossDb == node.IsCrossDb))
                continue;
            // A node whose id is already on the path is still added, as a leaf, so cycles stay
            // visible in the tree.
            nodes.Add(node);

            // Other databases, linked servers and unresolved names are leaves.
            if (id is not int childId || level >= maxDepth || node.IsCrossDb || node.IsLinkedServer || !path.Add(childId))
                continue;
            foreach (var child in await LoadTreeAsync(connection, sql, childId, node, level + 1, maxDepth, path))
                node.Children.Add(child);
            // Removing the id after its subtree allows the object to be expanded again under
            // another branch. Only repeats along one path are cut, so a shared object can appear
            // fully expanded in several places.
            path.Remove(childId);
        }
        return nodes;
    }

    /// <summary>
    /// Maps every row to an (id, node) pair. Column 0 is the id, 1 and 2 the schema and name, 3 the
    /// type code, and the optional columns 4 and 5 the server and database names. A NULL id stays
    /// null, and LoadTreeAsync treats such a node as a leaf.
    /// </summary>
    private static async Task<List<(int? Id, DependencyNode Node)>> ReadNodesAsync(SqlConnection connection, string sql,
        string parameterName, object parameterValue, DependencyNode? parent, int level)
    {
        var result = new List<(int?, DependencyNode)>();
        using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue(parameterName, parameterValue);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A missing schema becomes dbo and a missing name empty, so an unresolved reference
            // written as the bare name Foo becomes dbo.Foo.
            var schema = reader.IsDBNull(1) ? "dbo" : reader.GetString(1);
            var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            // Only DownstreamSql has columns 4 and 5. A non-null server name marks a linked-server
            // node and a non-null database name a cross-database node.
            result.Add((reader.IsDBNull(0) ? null : Convert.ToInt32(reader.GetValue(0)), new DependencyNode
            {
                Name = name,
                Schema = schema,
                FullName = $"{schema}.{name}",
                Type = MapObjectType(reader.IsDBNull(3) ? null : reader.GetString(3)),
                Level = level,
                Parent = parent,
                IsLinkedServer = reader.FieldCount > 4 && !reader.IsDBNull(4),
                IsCrossDb = reader.FieldCount > 5 && !reader.IsDBNull(5)
            }));
        }
        return result;
    }

    /// <summary>
    /// Details becomes the node's definition, or null where there is none (tables, objects of
    /// other databases or servers, unknown names).
    /// </summary>
    public async Task FetchDetailsAsync(DependencyNode node)
    {
        if (node.IsCrossDb || node.IsLinkedServer)
        {
            Details = null;
            return;
        }

        // Uses its own connection, so it does not depend on an earlier LoadDependenciesAsync.
        using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        using var command = new SqlCommand(DefinitionSql, connection);
        command.Parameters.AddWithValue("@fullName", node.FullName);
        // A NULL result arrives as DBNull, which the as cast turns into null. The setter raises
        // PropertyChanged only when the text differs from the last one shown.
        Details = await command.ExecuteScalarAsync() as string;
    }

    /// <summary>
    /// The analyzed object first, then a depth-first walk of the downstream tree: each object
    /// once, a caller before what it calls.
    /// </summary>
    public Task GenerateCallOrderAsync()
    {
        // If LoadDependenciesAsync has not run, or found nothing, RootNodes is empty and the order
        // stays empty.
        OrderedDependencies.Clear();
        // Names are compared ignoring case, unlike the sibling check in LoadTreeAsync, so an
        // object reached through several branches keeps only its first position. Example: root R
        // uses A and B, and A uses B; the order is R, A, B, and the top-level B is skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in RootNodes.Concat(DownstreamDependencies))
            AddInCallOrder(node, seen);
        // All work is synchronous; the task returned is already complete.
        return Task.CompletedTask;
    }

    private void AddInCallOrder(DependencyNode node, HashSet<string> seen)
    {
        if (!seen.Add(node.FullName))
            return;
        OrderedDependencies.Add(node);
        foreach (var child in node.Children)
            AddInCallOrder(child, seen);
    }
}
