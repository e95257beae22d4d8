namespace SODA_PLUS_CHARTING;

/// <summary>
/// The dependencies of one object, as the charts draw them
/// </summary>
public class DependencyData
{
    /// <summary>
    /// What this object uses
    /// </summary>
    public List<DependencyObject>? DependsOn { get; set; }

    /// <summary>
    /// What uses this object
    /// </summary>
    public List<DependencyObject>? DependedOnBy { get; set; }

    /// <summary>
    /// Factory method for the analyzer's anonymous object: DownstreamDependencies become DependsOn,
    /// UpstreamDependencies become DependedOnBy; a missing list stays null
    /// </summary>
    public static DependencyData? FromAnonymousObject(object? anonymousObj)
    {
        if (anonymousObj == null)
            return null;

        return new DependencyData
        {
            DependsOn = ReadList(anonymousObj, "DownstreamDependencies"),
            DependedOnBy = ReadList(anonymousObj, "UpstreamDependencies")
        };
    }

    private static List<DependencyObject>? ReadList(object anonymousObj, string propertyName)
    {
        if (anonymousObj.GetType().GetProperty(propertyName)?.GetValue(anonymousObj) is not System.Collections.IEnumerable items)
            return null;

        // Items that fail to convert are dropped, as DependencyObject drops such children.
        return items.Cast<object?>().Select(DependencyObject.FromAnonymousObject).OfType<DependencyObject>().ToList();
    }
}
