/*
 * Request and reply bodies of the user API: registration, login by email alone, the logged-in user
 * with key, session token, usage and optional model settings, and an error body.
 */
namespace SODA_PLUS_MAIN.Models.ApiClient
{
    public class UserRegistrationRequest
    {
        public string Email { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? Company { get; set; }
        public string Environment { get; set; } = string.Empty;
    }

    public class UserLoginRequest
    {
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// The user as the backend returns it at login; UserSessionService saves it and
    /// UserSessionManager reads ApiKey to MaxTokens back under these names.
    /// </summary>
    public class UserLoginResponse
    {
        public Guid UserId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string SessionToken { get; set; } = string.Empty;
        /// <summary>
        /// These four are null when the response sets no endpoint or model setting of its own.
        /// </summary>
        public string? ApiEndpoint { get; set; }
        public string? ModelName { get; set; }
        public double? Temperature { get; set; }
        public int? MaxTokens { get; set; }
        /// <summary>
        /// This month's usage alongside the monthly limit.
        /// </summary>
        public int UsageThisMonth { get; set; }
        public int MonthlyLimit { get; set; }
    }

    /// <summary>
    /// Error body whose three fields are all optional.
    /// </summary>
    public class ApiErrorResponse
    {
        public string? Error { get; set; }
        public string? Message { get; set; }
        public string? Details { get; set; }
    }
}
