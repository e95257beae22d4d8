using System;
using System.Threading;
using System.Threading.Tasks;
using SODA_PLUS_MAIN.Models.ApiClient;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// Interface for SODA PLUS API client
    /// </summary>
    public interface ISodaPlusApiClient
    {
        /// <summary>
        /// Register a new user in SODA PLUS
        /// </summary>
        Task<UserLoginResponse> RegisterAsync(
            string email,
            string displayName,
            string? company = null,
            string environment = "SANDBOX",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Login to SODA PLUS
        /// </summary>
        Task<UserLoginResponse> LoginAsync(
            string email,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Start Grok AI SQL analysis
        /// </summary>
        Task<GrokAnalysisResponse> AnalyzeAsync(
            Guid userId,
            string prompt,
            string sqlCode,
            string analysisType,
            string objectName,
            string environment,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Health check endpoint
        /// </summary>
        Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default);
    }
}
