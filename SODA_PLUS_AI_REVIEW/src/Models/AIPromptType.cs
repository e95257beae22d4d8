using SODA_PLUS_DEPENDENCIES.Models;

namespace SODA_PLUS_AI_REVIEW.Models
{
    /// <summary>
    /// Values are passed to the prompt, parser and session services to pick the kind of analysis.
    /// The DeeperImprovements members carry no explanation here.
    /// </summary>
    public enum AIPromptType
    {
        Summary,                    // Basic summary of the object
        LowHangingImprovements,     // Easy, quick wins
        DeeperImprovements1,
        DeeperImprovements2,
        DeeperImprovements3,
        DeeperImprovements4,
        SecurityAnalysis,           // Security-focused analysis
        PerformanceAnalysis,        // Performance-focused analysis
        BestPractices,             // Best practices compliance
        Refactoring,               // Refactoring suggestions
        Documentation,             // Documentation generation
        Testing,                   // Test case suggestions
    }
}
