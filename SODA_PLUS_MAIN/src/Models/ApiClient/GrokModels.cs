/*
 * Shapes a code-analysis call: the request carries the user, prompt, SQL text, analysis type,
 * object, environment and model settings, and the reply carries the analysis text and token usage.
 */
namespace SODA_PLUS_MAIN.Models.ApiClient
{
    public class GrokAnalysisRequest
    {
        public Guid UserId { get; set; }
        public string Prompt { get; set; } = string.Empty;
        public string SqlCode { get; set; } = string.Empty;
        public string AnalysisType { get; set; } = string.Empty;
        public string ObjectName { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public int MaxTokens { get; set; }
        public double Temperature { get; set; }
    }

    public class GrokAnalysisResponse
    {
        public string Analysis { get; set; } = string.Empty;

        /// <summary>
        /// Never null: AnalyzeAsync reads it without a check.
        /// </summary>
        public UsageTracking UsageTracking { get; set; } = new UsageTracking();
    }

    /// <summary>
    /// Token count of one call and what remains of the monthly allowance.
    /// </summary>
    public class UsageTracking
    {
        public int TokensUsed { get; set; }
        public int RemainingThisMonth { get; set; }
    }
}
