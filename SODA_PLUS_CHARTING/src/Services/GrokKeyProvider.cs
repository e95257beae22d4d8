namespace SODA_PLUS_CHARTING.Services;

using Microsoft.Extensions.Configuration;
using SODA_PLUS_DEPENDENCIES.Services;

/// <summary>
/// Provides access to Grok API credentials and configuration.
/// Retrieves user-specific configuration from UserSessionManager.
/// If user session is unavailable, shows error and asks user to login.
/// </summary>
public static class GrokKeyProvider
{
    /// <summary>
    /// Get API key from user session.
    /// Returns null if session unavailable - caller must handle login error.
    /// </summary>
    public static async Task<string?> GetAsync(IConfiguration config, string environment)
    {
        // Completes synchronously; the awaited task exists only so the method keeps its async
        // signature.
        await Task.CompletedTask; // Async signature maintained for API consistency
        
        var apiKey = UserSessionManager.GetApiKey();
        
        if (string.IsNullOrEmpty(apiKey))
        {
            // User session not available - show error message
            var errorMessage = "User session not found or API key unavailable.\n\nPlease login to obtain your API key.\nThe application requires a valid user session with an assigned Grok API key.\n\nThe application will now close. Please restart and login.";
            // The message box is shown before returning, so callers see null only after the user
            // has been told; callers must not show a second prompt.
            ShowErrorMessage(errorMessage);
            // Unlike the other getters this one returns null instead of throwing, so callers need
            // a null check rather than a catch.
            return null; // Caller should handle this as critical error and exit
        }
        
        return apiKey;
    }

    /// <summary>
    /// Get AI model name from user session only - no fallback defaults.
    /// Throws exception if user session unavailable.
    /// </summary>
    public static string GetModel(IConfiguration config)
    {
        // The config argument is never read; values come only from the user session.
        var modelName = UserSessionManager.GetModelName();
        
        if (string.IsNullOrEmpty(modelName))
        {
            var errorMessage = "AI model name not found in user session. Please login again.";
            ShowErrorMessage(errorMessage + "\n\nThe application will now close.");
            throw new InvalidOperationException(errorMessage);
        }
        
        return modelName;
    }

    /// <summary>
    /// Get API endpoint from user session only - no fallback defaults.
    /// Throws exception if user session unavailable.
    /// </summary>
    public static string GetApiEndpoint(IConfiguration config)
    {
        var apiEndpoint = UserSessionManager.GetApiEndpoint();
        
        if (string.IsNullOrEmpty(apiEndpoint))
        {
            var errorMessage = "API endpoint not found in user session. Please login again.";
            ShowErrorMessage(errorMessage + "\n\nThe application will now close.");
            throw new InvalidOperationException(errorMessage);
        }
        
        return apiEndpoint;
    }

    /// <summary>
    /// Get temperature from user session only - no fallback defaults.
    /// Throws exception if user session unavailable.
    /// </summary>
    public static double GetTemperature(IConfiguration config)
    {
        var temperature = UserSessionManager.GetTemperature();
        
        // Zero is a valid setting (deterministic output); only an absent or negative value is missing.
        if (!temperature.HasValue || temperature.Value < 0)
        {
            var errorMessage = "Temperature setting not found in user session. Please login again.";
            ShowErrorMessage(errorMessage + "\n\nThe application will now close.");
            throw new InvalidOperationException(errorMessage);
        }
        
        return temperature.Value;
    }

    /// <summary>
    /// Get MaxTokens from user session only - no fallback defaults.
    /// Throws exception if user session unavailable.
    /// </summary>
    public static int GetMaxTokens(IConfiguration config)
    {
        var maxTokens = UserSessionManager.GetMaxTokens();
        
        // Zero or negative token limits are treated the same as an absent value.
        if (!maxTokens.HasValue || maxTokens.Value <= 0)
        {
            var errorMessage = "MaxTokens setting not found in user session. Please login igjen.";
            ShowErrorMessage(errorMessage + "\n\nThe application will now close.");
            throw new InvalidOperationException(errorMessage);
        }
        
        return maxTokens.Value;
    }

    /// <summary>
    /// Uses a WPF message box, so it must be called where WPF can show a window, typically the UI
    /// thread.
    /// </summary>
    private static void ShowErrorMessage(string message)
    {
        System.Windows.MessageBox.Show(
            message,
            "Session Required",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error
        );
    }
}
