/*
 * Holds one database object as a node (schema, name, type, level and optional child nodes) and
 * builds such nodes from any object, such as an anonymous type, by reading properties with
 * matching names through reflection. The converter calls itself for each item under Children, so
 * one call returns a whole tree.
 */
namespace SODA_PLUS_CHARTING;

using System.Reflection;
using System.Windows;

/// <summary>
/// Represents a database object (table, view, procedure, function) that can be graphed
/// </summary>
public class DependencyObject
{
    /// <summary>
    /// Schema defaults to "dbo", and the converter also falls back to it when the source value is
    /// null.
    /// </summary>
    public string Schema { get; set; } = "dbo";
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int Level { get; set; }
    public List<DependencyObject>? Children { get; set; }

    /// <summary>
    /// Factory method to create DependencyObject from anonymous object
    /// </summary>
    public static DependencyObject? FromAnonymousObject(object? anonymousObj)
    {
        if (anonymousObj == null)
            return null;

        try
        {
            var type = anonymousObj.GetType();
            
            var result = new DependencyObject();
            
            // Extract Schema
            var schemaProp = type.GetProperty("Schema");
            if (schemaProp != null)
                result.Schema = schemaProp.GetValue(anonymousObj)?.ToString() ?? "dbo";

            // Extract Name
            var nameProp = type.GetProperty("Name");
            if (nameProp != null)
                result.Name = nameProp.GetValue(anonymousObj)?.ToString() ?? string.Empty;

            // Extract Type
            var typeProp = type.GetProperty("Type");
            if (typeProp != null)
                result.Type = typeProp.GetValue(anonymousObj)?.ToString() ?? string.Empty;

            // Extract Level
            var levelProp = type.GetProperty("Level");
            // Level is copied only when the boxed value is exactly an int; a long or string value
            // leaves it at 0.
            if (levelProp != null && levelProp.GetValue(anonymousObj) is int levelValue)
                result.Level = levelValue;

            // Extract Children (recursive)
            var childrenProp = type.GetProperty("Children");
            if (childrenProp != null)
            {
                var childrenObj = childrenProp.GetValue(anonymousObj);
                // Children stays null when the property is absent or its value is not enumerable,
                // but becomes an empty list when the enumerable has no items.
                if (childrenObj is System.Collections.IEnumerable enumerable)
                {
                    result.Children = [];
                    foreach (var child in enumerable)
                    {
                        var childObj = FromAnonymousObject(child);
                        // A child that is null or whose own conversion throws comes back as null
                        // and is dropped, so the parent still converts.
                        if (childObj != null)
                            result.Children.Add(childObj);
                    }
                }
            }

            return result;
        }
        catch
        {
            // Any exception, such as an ambiguous property match, turns this node into null.
            return null;
        }
    }
}
