namespace SODA_PLUS_MAIN.Contracts
{
    /// <summary>
    /// Interface for environment service - manages SODA PLUS environment selection
    /// </summary>
    public interface IEnvironmentService
    {
        /// <summary>
        /// Current environment (e.g., "SANDBOX", "TEST", "PROD")
        /// </summary>
        string CurrentEnvironment { get; }

        /// <summary>
        /// Available environments from configuration
        /// </summary>
        System.Collections.Generic.IEnumerable<string> AvailableEnvironments { get; }

        /// <summary>
        /// Set the current environment
        /// </summary>
        void SetEnvironment(string environment);
    }
}
