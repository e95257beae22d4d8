/*
 * Contract for reading AI settings: API credentials, endpoint, model, sampling limits, and flags
 * for Grok and a debug window.
 */
namespace SODA_PLUS_AI_REVIEW.Services
{
    public interface IAIConfigurationService
    {
        string GetApiKey();
        string GetApiEndpoint();
        bool GetDisableGrok();
        bool GetShowDebugConversationWindow();
        double GetTemperature();
        int GetMaxTokens();
        string GetModel();
        bool IsConfigured();
    }
}
