namespace SODA_PLUS_CHARTING;

/// <summary>
/// Represents the different modes of chart generation available
/// </summary>
public enum ChartMode
{
    /// <summary>
    /// Instant dependency chart generation from SQL Graph API
    /// </summary>
    DependencyQuick = 0,
    
    /// <summary>
    /// AI-powered dependency chart generation with Mermaid output
    /// </summary>
    DependencyAI = 1,
    
    /// <summary>
    /// AI-powered logic flowchart generation from SQL subroutine source code
    /// </summary>
    LogicFlowchart = 2
}
