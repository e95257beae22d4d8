using System.Collections.Generic;

namespace SODA_PLUS_MAIN.Models
{
    /// <summary>
    /// Represents a database environment configuration with its servers
    /// </summary>
    public class EnvironmentConfig
    {
        /// <summary>
        /// Key used to reference this environment (e.g., "DEV", "UAT", "PROD")
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Display name for the environment (e.g., "Development", "User Acceptance Testing")
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Optional description of the environment
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Default connection string template for this environment
        /// </summary>
        public string? DefaultConnectionString { get; set; }

        /// <summary>
        /// Color code for the environment label in the UI (hex format)
        /// </summary>
        public string? ColorCode { get; set; }

        /// <summary>
        /// Whether this environment is a production environment
        /// </summary>
        public bool IsProduction { get; set; }

        /// <summary>
        /// List of servers available in this environment
        /// </summary>
        public List<ServerConfig> Servers { get; set; } = new List<ServerConfig>();

        /// <summary>
        /// Whether this environment is enabled/visible
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
