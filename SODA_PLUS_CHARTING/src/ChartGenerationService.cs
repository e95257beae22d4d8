namespace SODA_PLUS_CHARTING;

using System.Text;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Service for generating Mermaid diagrams from dependency data
/// </summary>
public class ChartGenerationService
{
    /// <summary>
    /// Generate a dependency diagram as Mermaid text from dependency object
    /// </summary>
    public string GenerateDependencyChart(string objectName, string objectType, DependencyData dependencies)
    {
        StringBuilder mermaid = new();
        
        // Header - using graph TD
        mermaid.AppendLine("graph TD");
        mermaid.AppendLine();
        
        // Comments
        mermaid.AppendLine($"    %% Dependency Chart for {objectName} ({objectType})");
        // The timestamp makes each generated text differ, so two charts of the same data never
        // compare equal as strings.
        mermaid.AppendLine($"    %% Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        mermaid.AppendLine();
        
        // Central node (with safe ID)
        string centerNodeId = SanitizeId(objectName);
        // The label keeps the raw name while the id is sanitized; two names differing only in
        // punctuation share an id and merge into one node.
        mermaid.AppendLine($"    {centerNodeId}[\"{objectName} ({objectType})\"]:::central");
        mermaid.AppendLine();
        
        // Track rendered nodes to avoid duplicates
        HashSet<string> renderedNodes = [];
        
        // Dependencies (objects this object depends on)
        if (dependencies.DependsOn?.Any() == true)
        {
            mermaid.AppendLine("    %% Dependencies (what this object uses)");
            foreach (DependencyObject dep in dependencies.DependsOn)
            {
                // Dependencies draw edges from the center outward; dependents below draw edges
                // toward the center.
                RenderDependencyNode(mermaid, dep, centerNodeId, "uses", renderedNodes, isIncoming: true);
            }
            mermaid.AppendLine();
        }
        
        // Dependents (objects that depend on this object)
        if (dependencies.DependedOnBy?.Any() == true)
        {
            mermaid.AppendLine("    %% Dependents (what uses this object)");
            foreach (DependencyObject dep in dependencies.DependedOnBy)
            {
                // The same renderedNodes set is shared with the dependencies pass, so an object on
                // both sides is declared once but gets edges in both directions.
                RenderDependencyNode(mermaid, dep, centerNodeId, "used by", renderedNodes, isIncoming: false);
            }
            mermaid.AppendLine();
        }
        
        // Styling
        mermaid.AppendLine("    %% Styling");
        // These class names must match the values returned by GetStyleClass, or nodes render
        // unstyled.
        mermaid.AppendLine("    classDef central fill:#4CAF50,stroke:#2E7D32,stroke-width:3px,color:#fff");
        mermaid.AppendLine("    classDef table fill:#2196F3,stroke:#1565C0,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef view fill:#FF9800,stroke:#E65100,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef procedure fill:#9C27B0,stroke:#6A1B9A,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef function fill:#F44336,stroke:#C62828,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef other fill:#607D8B,stroke:#37474F,stroke-width:2px,color:#fff");
        
        return mermaid.ToString();
    }

    /// <summary>
    /// Generate a DETAILED dependency diagram showing all levels with full information
    /// </summary>
    public string GenerateDetailedDependencyChart(string objectName, string objectType, DependencyData dependencies)
    {
        StringBuilder mermaid = new();
        
        // Header - using graph TD
        mermaid.AppendLine("graph TD");
        mermaid.AppendLine();
        
        // Comments
        mermaid.AppendLine($"    %% DETAILED Dependency Chart for {objectName} ({objectType})");
        mermaid.AppendLine($"    %% Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        mermaid.AppendLine($"    %% Mode: Complete - Shows all levels with detailed information");
        mermaid.AppendLine();
        
        // Central node with full details
        string centerNodeId = SanitizeId(objectName);
        // The root is always labelled Level 0; child nodes show their own Level value instead.
        mermaid.AppendLine($"    {centerNodeId}[\"🎯 {objectName} - Type: {objectType} - Level: 0 (Root)\"]:::central");
        mermaid.AppendLine();
        
        // Track rendered nodes to avoid duplicates
        HashSet<string> renderedNodes = [];
        
        // Dependencies (objects this object depends on)
        if (dependencies.DependsOn?.Any() == true)
        {
            mermaid.AppendLine("    %% Dependencies (what this object uses)");
            foreach (DependencyObject dep in dependencies.DependsOn)
            {
                RenderDetailedDependencyNode(mermaid, dep, centerNodeId, "uses", renderedNodes, isIncoming: true);
            }
            mermaid.AppendLine();
        }
        
        // Dependents (objects that depend on this object)
        if (dependencies.DependedOnBy?.Any() == true)
        {
            mermaid.AppendLine("    %% Dependents (what uses this object)");
            foreach (DependencyObject dep in dependencies.DependedOnBy)
            {
                RenderDetailedDependencyNode(mermaid, dep, centerNodeId, "used by", renderedNodes, isIncoming: false);
            }
            mermaid.AppendLine();
        }
        
        // Styling
        mermaid.AppendLine("    %% Styling");
        mermaid.AppendLine("    classDef central fill:#4CAF50,stroke:#2E7D32,stroke-width:3px,color:#fff");
        mermaid.AppendLine("    classDef table fill:#2196F3,stroke:#1565C0,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef view fill:#FF9800,stroke:#E65100,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef procedure fill:#9C27B0,stroke:#6A1B9A,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef function fill:#F44336,stroke:#C62828,stroke-width:2px,color:#fff");
        mermaid.AppendLine("    classDef other fill:#607D8B,stroke:#37474F,stroke-width:2px,color:#fff");
        
        return mermaid.ToString();
    }

    /// <summary>
    /// Recursively render dependency nodes
    /// </summary>
    private static void RenderDependencyNode(
        StringBuilder sb, 
        DependencyObject dep, 
        string parentId, 
        string edgeLabel,
        HashSet<string> processedNodes,
        bool isIncoming)
    {
        // Id joins schema and name with an underscore, e.g. "dbo"+"Orders" gives dbo_Orders;
        // "a.b"+"c" and "a"+"b.c" both give a_b_c and collide.
        string nodeId = SanitizeId(dep.Schema + "_" + dep.Name);
        string nodeLabel = $"{dep.Schema}.{dep.Name} ({dep.Type})";
        string styleClass = GetStyleClass(dep.Type);
        
        // Add node if not already processed
        if (processedNodes.Add(nodeId))
        {
            sb.AppendLine($"    {nodeId}[\"{nodeLabel}\"]:::{styleClass}");
        }
        
        // Add connection
        if (isIncoming)
        {
            sb.AppendLine($"    {parentId} -->|{edgeLabel}| {nodeId}");
        }
        else
        {
            sb.AppendLine($"    {nodeId} -->|{edgeLabel}| {parentId}");
        }
        
        // Recursively process children
        if (dep.Children?.Any() == true)
        {
            // Children keep their parent's edge label and direction. There is no depth or cycle
            // guard, so a cyclic Children graph recurses until the stack overflows.
            foreach (DependencyObject child in dep.Children)
            {
                RenderDependencyNode(sb, child, nodeId, edgeLabel, processedNodes, isIncoming);
            }
        }
    }

    /// <summary>
    /// Recursively render detailed dependency nodes with full type and level information
    /// </summary>
    private static void RenderDetailedDependencyNode(
        StringBuilder sb, 
        DependencyObject dep, 
        string parentId, 
        string edgeLabel,
        HashSet<string> processedNodes,
        bool isIncoming)
    {
        string nodeId = SanitizeId(dep.Schema + "_" + dep.Name);
        string typeIcon = GetTypeIcon(dep.Type);
        // Level comes from the data as is; it is not recomputed from recursion depth.
        string nodeLabel = $"{typeIcon} {dep.Schema}.{dep.Name} - Type: {dep.Type} - Level: {dep.Level}";
        string styleClass = GetStyleClass(dep.Type);
        
        // Add node if not already processed
        if (processedNodes.Add(nodeId))
        {
            sb.AppendLine($"    {nodeId}[\"{nodeLabel}\"]:::{styleClass}");
        }
        
        // Add connection
        if (isIncoming)
        {
            sb.AppendLine($"    {parentId} -->|{edgeLabel}| {nodeId}");
        }
        else
        {
            sb.AppendLine($"    {nodeId} -->|{edgeLabel}| {parentId}");
        }
        
        // Recursively process children
        if (dep.Children?.Any() == true)
        {
            foreach (DependencyObject child in dep.Children)
            {
                // Same recursion rules as the quick renderer: children keep the parent's edge, shared
                // id set, no cycle guard.
                RenderDetailedDependencyNode(sb, child, nodeId, edgeLabel, processedNodes, isIncoming);
            }
        }
    }

    /// <summary>
    /// Generate a flow diagram showing object interactions
    /// </summary>
    public string GenerateFlowDiagram(List<string> objectNames, string title = "Object Flow Diagram")
    {
        StringBuilder mermaid = new();
        
        mermaid.AppendLine("flowchart LR");
        mermaid.AppendLine();
        mermaid.AppendLine($"    %% {title}");
        mermaid.AppendLine($"    %% Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        mermaid.AppendLine();
        
        // Ids are positional (obj1, obj2, …), so repeated names become separate nodes; an empty
        // list yields only the header.
        for (int i = 0; i < objectNames.Count; i++)
        {
            string nodeId = $"obj{i + 1}";
            string objectName = objectNames[i];
            
            mermaid.AppendLine($"    {nodeId}[\"{objectName}\"]");
            
            // Simple linear flow
            if (i < objectNames.Count - 1)
            {
                // Links each node forward to the next id, which is declared on the following
                // iteration; the last node has no outgoing edge.
                mermaid.AppendLine($"    {nodeId} --> obj{i + 2}");
            }
        }
        
        return mermaid.ToString();
    }

    /// <summary>
    /// Generate an architecture diagram for objects grouped by layer
    /// </summary>
    public string GenerateArchitectureDiagram(string objectName, List<string> layers)
    {
        StringBuilder mermaid = new();
        
        mermaid.AppendLine("graph TB");
        mermaid.AppendLine();
        mermaid.AppendLine($"    %% Architecture Diagram for {objectName}");
        mermaid.AppendLine($"    %% Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        mermaid.AppendLine();
        
        // Create subgraphs for each layer
        for (int i = 0; i < layers.Count; i++)
        {
            string layerName = layers[i];
            // Each layer gets one placeholder node L1, L2, …; edges link consecutive layers top to
            // bottom.
            mermaid.AppendLine($"    subgraph Layer{i + 1}[\"{layerName}\"]");
            mermaid.AppendLine($"        L{i + 1}[\"{layerName} Objects\"]");
            mermaid.AppendLine($"    end");
            
            if (i < layers.Count - 1)
            {
                mermaid.AppendLine($"    L{i + 1} --> L{i + 2}");
            }
        }
        
        return mermaid.ToString();
    }

    /// <summary>
    /// Sanitize an ID to be valid in Mermaid (alphanumeric and underscore only)
    /// </summary>
    private static string SanitizeId(string name)
    {
        StringBuilder sb = new();
        foreach (char c in name)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters and digits, so those pass through
            // unchanged.
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('_');
            }
        }
        
        string result = sb.ToString();
        
        // Ensure it doesn't start with a digit
        if (result.Length > 0 && char.IsDigit(result[0]))
        {
            // Prefix "N" so an id like "2024_sales" becomes "N2024_sales".
            result = "N" + result;
        }
        
        // Empty input gives "node", so every empty name maps to the same id.
        return string.IsNullOrWhiteSpace(result) ? "node" : result;
    }

    /// <summary>
    /// Get style class based on object type
    /// </summary>
    private static string GetStyleClass(string objectType)
    {
        // Lower-cased so matching ignores case; the single-letter and two-letter codes map to the
        // same classes as the full words.
        return objectType.ToLowerInvariant() switch
        {
            "table" or "u" => "table",
            "view" or "v" => "view",
            "procedure" or "stored procedure" or "p" => "procedure",
            "function" or "fn" or "tf" or "if" => "function",
            _ => "other"
        };
    }

    /// <summary>
    /// Get icon character based on object type
    /// </summary>
    private static string GetTypeIcon(string objectType)
    {
        // The variation selector U+FE0F asks for emoji presentation of the preceding symbol.
        return objectType.ToLowerInvariant() switch
        {
            "table" or "u" => "📊",
            "view" or "v" => "👁\uFE0F",
            "procedure" or "stored procedure" or "p" => "⚙\uFE0F",
            "function" or "fn" or "tf" or "if" => "🔧",
            _ => "📦"
        };
    }
}
