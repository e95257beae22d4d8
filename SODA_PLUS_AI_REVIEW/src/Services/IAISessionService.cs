/*
 * Contract for AI conversation sessions about a database object. A session is created from object
 * info and a connection string, and its string id is then used to send prompts, look it up and
 * close it. Events report each response and each session status change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_DEPENDENCIES.Models;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public interface IAISessionService
    {
        Task<AIConversation> CreateSessionAsync(ObjectInfo objectInfo, string connectionString);
        Task<AIResponse> AnalyzeObjectAsync(AIRequest request);
        Task<AIResponse> SendPromptAsync(string sessionId, string prompt, AIPromptType promptType = AIPromptType.Summary);
        Task<IEnumerable<AIConversation>> GetActiveSessionsAsync();
        Task<AIConversation> GetSessionAsync(string sessionId);
        Task CloseSessionAsync(string sessionId);
        event EventHandler<AIResponse> ResponseReceived;
        event EventHandler<string> SessionStatusChanged;
    }
}
