namespace SODA_PLUS_DEPENDENCIES.Models;

/// <summary>
/// The database object that an analysis, review or chart is about. FullName ("dbo.usp_Name") is
/// set on its own, not built from Schema and Name.
/// </summary>
public class ObjectInfo
{
    public string Name { get; set; } = string.Empty;
    public string Schema { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
}
