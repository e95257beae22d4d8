/*
 * Carries one AI reply: its text, the prompt type it answers, success or an error message, a time
 * and free-form metadata.
 */
namespace SODA_PLUS_AI_REVIEW.Models
{
    public class AIResponse
    {
        public string Content { get; set; } = string.Empty;
        public AIPromptType PromptType { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime Timestamp { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
