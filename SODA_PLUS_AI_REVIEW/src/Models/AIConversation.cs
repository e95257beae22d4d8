/*
 * Holds one AI chat session: an id, a title, a start time, an active flag, free-form context and
 * the message list that the two Add methods append to in call order. Both methods stamp the
 * message with local time (DateTime.Now), not UTC.
 */
namespace SODA_PLUS_AI_REVIEW.Models
{
    public class AIConversation
    {
        public string SessionId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public bool IsActive { get; set; }
        public Dictionary<string, object> Context { get; set; } = new();
        public List<AIMessage> Messages { get; set; } = new();

        public void AddUserMessage(string content)
        {
            Messages.Add(new AIMessage { Role = "user", Content = content, Timestamp = DateTime.Now });
        }

        public void AddAIResponse(string content, AIPromptType promptType)
        {
            // Only assistant messages record the prompt type that produced them.
            Messages.Add(new AIMessage { Role = "assistant", Content = content, PromptType = promptType, Timestamp = DateTime.Now });
        }
    }

    /// <summary>
    /// User messages carry no prompt type.
    /// </summary>
    public class AIMessage
    {
        public string Role { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public AIPromptType? PromptType { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
