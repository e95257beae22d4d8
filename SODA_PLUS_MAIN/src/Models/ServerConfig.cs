using System.Collections.Generic;

namespace SODA_PLUS_MAIN.Models
{
    /// <summary>
    /// A SQL Server instance within an environment and how to log in to it
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// Server name or address, as a connection string's Data Source takes it
        /// </summary>
        public string DataSource { get; set; } = string.Empty;

        public string? DisplayName { get; set; }

        /// <summary>
        /// "Windows" or "SqlServer"
        /// </summary>
        public string AuthenticationType { get; set; } = "Windows";

        public string? Username { get; set; }

        /// <summary>
        /// DPAPI-encrypted password as Base64 text (CredentialManager)
        /// </summary>
        public string? EncryptedPassword { get; set; }

        public bool TrustServerCertificate { get; set; } = true;

        public int ConnectTimeout { get; set; } = 30;

        public bool IsActive { get; set; } = true;

        public List<string>? Tags { get; set; }
    }
}
