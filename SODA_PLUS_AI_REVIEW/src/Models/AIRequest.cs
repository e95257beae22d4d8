namespace SODA_PLUS_AI_REVIEW.Models
{
    public class AIRequest
    {
        public string ObjectName { get; set; } = string.Empty;
        public string ObjectType { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public AIPromptType PromptType { get; set; }
        /// <summary>
        /// Handed to BuildPrompt as its context: each key fills the "{key}" placeholder.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
