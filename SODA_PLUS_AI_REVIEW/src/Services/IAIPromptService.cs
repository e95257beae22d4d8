/*
 * Contract for producing prompt text for each prompt type and object type, assembling a full
 * prompt from code and optional context, and listing supported combinations.
 */
using SODA_PLUS_AI_REVIEW.Models;
using System.Collections.Generic;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public interface IAIPromptService
    {
        string GetPrompt(AIPromptType promptType, string objectType);
        /// <summary>
        /// Callers may omit context, so it then arrives as null.
        /// </summary>
        string BuildPrompt(AIPromptType promptType, string objectType, string code, Dictionary<string, object> context = null);
        IEnumerable<AIPromptType> GetAvailablePromptTypes();
        bool IsPromptSupported(AIPromptType promptType, string objectType);
    }
}
