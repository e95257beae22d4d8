/*
 * Contract that turns raw model output into an AIResponse for a prompt type, and pulls insights,
 * action items, display text and a validity check from response content.
 */
using SODA_PLUS_AI_REVIEW.Models;
using System.Collections.Generic;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public interface IAIResponseParser
    {
        AIResponse ParseResponse(string rawContent, AIPromptType promptType);
        IEnumerable<string> ExtractInsights(string content);
        IEnumerable<string> ExtractActionItems(string content);
        string FormatForDisplay(string content, AIPromptType promptType);
        bool ValidateResponse(string content);
    }
}
