/*
 * Supplies the AI review settings: API key, endpoint, model name, temperature and token limit come
 * from the static UserSessionManager filled at login, while the DisableGrok and
 * ShowDebugConversationWindow switches come from the injected IConfiguration. Each session getter
 * throws InvalidOperationException with a login hint when its value is absent or out of range, so
 * callers receive either a usable value or an exception. IsConfigured applies the same rules
 * without throwing, so callers can check readiness before using the getters.
 */
using Microsoft.Extensions.Configuration;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS_AI_REVIEW.Services
{
    /// <summary>
    /// Configuration service implementation for AI review settings
    /// </summary>
    public class AIConfigurationService : IAIConfigurationService
    {
        /// <summary>
        /// Used only for the two boolean switches; every other setting is read from the user
        /// session.
        /// </summary>
        private readonly IConfiguration _configuration;

        public AIConfigurationService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetApiKey()
        {
            var apiKey = UserSessionManager.GetApiKey();
            // An empty key is treated like a missing one, so a session holding an empty string
            // still throws.
            if (string.IsNullOrEmpty(apiKey))
                throw new InvalidOperationException("User session not found or API key unavailable.\n\nPlease login to obtain your API key.\nThe application requires a valid user session with an assigned Grok API key.");
            return apiKey;
        }

        public string GetApiEndpoint()
        {
            var apiEndpoint = UserSessionManager.GetApiEndpoint();
            if (string.IsNullOrEmpty(apiEndpoint))
                throw new InvalidOperationException("API endpoint not found in user session.\n\nPlease login again to refresh your session configuration.");
            return apiEndpoint;
        }

        public bool GetDisableGrok()
        {
            // A missing key yields false, so the feature stays on unless configuration sets
            // DisableGrok to true.
            return _configuration.GetValue<bool>("DisableGrok", false);
        }

        public bool GetShowDebugConversationWindow()
        {
            // Defaults to false when the key is absent.
            return _configuration.GetValue<bool>("ShowDebugConversationWindow", false);
        }

        public double GetTemperature()
        {
            // Get temperature from UserSessionManager (set during login)
            var temperature = UserSessionManager.GetTemperature();
            // Zero is a valid setting; only an absent or negative value counts as missing.
            if (!temperature.HasValue || temperature.Value < 0)
                throw new InvalidOperationException("Temperature setting not found in user session.\n\nPlease login again to refresh your session configuration.");
            return temperature.Value;
        }

        public int GetMaxTokens()
        {
            // Get MaxTokens from UserSessionManager (set during login)
            var maxTokens = UserSessionManager.GetMaxTokens();
            // Unlike temperature, zero is rejected here: MaxTokens must be at least 1, so 0 or a
            // negative count throws.
            if (!maxTokens.HasValue || maxTokens.Value <= 0)
                throw new InvalidOperationException("MaxTokens setting not found in user session.\n\nPlease login again to refresh your session configuration.");
            return maxTokens.Value;
        }

        public string GetModel()
        {
            // Get model name from UserSessionManager (set during login)
            var modelName = UserSessionManager.GetModelName();
            if (string.IsNullOrEmpty(modelName))
                throw new InvalidOperationException("AI model name not found in user session.\n\nPlease login again to refresh your session configuration.");
            return modelName!; // Asserted non-null by the check above
        }

        public bool IsConfigured()
        {
            try
            {
                // Returns false before any value is read when there is no valid session.
                if (!SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.HasValidSession()) return false;
                var userIdentity = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetDisplayName();
                var apiKey = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetApiKey();
                var apiEndpoint = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetApiEndpoint();
                var modelName = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetModelName();
                var temperature = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetTemperature();
                var maxTokens = SODA_PLUS_DEPENDENCIES.Services.UserSessionManager.GetMaxTokens();

                // Mirrors the getters' rules: temperature 0 passes but -0.5 fails, MaxTokens 1
                // passes but 0 fails, and DisableGrok set to true makes the result false even when
                // every session value is valid.
                return !GetDisableGrok() &&
                       !string.IsNullOrEmpty(apiKey) &&
                       !string.IsNullOrEmpty(apiEndpoint) &&
                       !string.IsNullOrEmpty(modelName) &&
                       temperature.HasValue && temperature.Value >= 0 &&
                       maxTokens.HasValue && maxTokens.Value > 0;
            }
            catch (Exception)
            {
                // An exception from any session or configuration read is reported as not
                // configured instead of being propagated.
                return false;
            }
        }
    }
}
