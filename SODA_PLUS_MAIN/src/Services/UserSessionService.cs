/*
 * Stores the login response on disk as JSON encrypted with Windows DPAPI for the current user, and
 * reads it back on later launches. Saving creates the folder if needed and overwrites any earlier
 * file. Loading returns null when the file is missing or cannot be read, and removes the file only
 * when decryption fails. The user id and API key helpers each reload and decrypt the whole file on
 * every call.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SODA_PLUS_MAIN.Models.ApiClient;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// Manages user session persistence with DPAPI encryption
    /// </summary>
    public class UserSessionService
    {
        private static readonly string SessionFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SODA_PLUS",
            "user_session.dat"
        );

        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect. If they differ, existing
        /// files no longer decrypt, and the resulting CryptographicException deletes them on the
        /// next load.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SODA_PLUS_v2025");

        /// <summary>
        /// Save user session with DPAPI encryption
        /// </summary>
        public static async Task SaveSessionAsync(UserLoginResponse userResponse)
        {
            try
            {
                var directory = Path.GetDirectoryName(SessionFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(userResponse);
                // CurrentUser scope means only the same Windows account can decrypt the file. Any
                // failure in this method, including an unsupported platform, is rethrown wrapped
                // in one InvalidOperationException.
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    Entropy,
                    DataProtectionScope.CurrentUser
                );

                await File.WriteAllBytesAsync(SessionFilePath, encrypted);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save user session", ex);
            }
        }

        /// <summary>
        /// Load and decrypt user session
        /// </summary>
        public static async Task<UserLoginResponse?> LoadSessionAsync()
        {
            try
            {
                if (!File.Exists(SessionFilePath))
                {
                    return null;
                }

                var encrypted = await File.ReadAllBytesAsync(SessionFilePath);
                // Unprotect throws CryptographicException for a tampered file, a different user or
                // different entropy, and that case deletes the file. Other failures, such as
                // unreadable JSON, return null and leave the file in place.
                var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(decrypted);

                return JsonSerializer.Deserialize<UserLoginResponse>(json);
            }
            catch (CryptographicException)
            {
                // Corrupt or invalid session file - delete it
                DeleteSession();
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Check if session file exists
        /// </summary>
        public static bool HasSession()
        {
            // This only checks that the file exists, so it can be true while LoadSessionAsync
            // returns null for a file that fails to decrypt.
            return File.Exists(SessionFilePath);
        }

        /// <summary>
        /// Delete saved session
        /// </summary>
        public static void DeleteSession()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                {
                    File.Delete(SessionFilePath);
                }
            }
            catch
            {
                // Ignore errors when deleting session
            }
        }

        /// <summary>
        /// Get user ID from session
        /// </summary>
        public static async Task<Guid?> GetUserIdAsync()
        {
            var session = await LoadSessionAsync();
            return session?.UserId;
        }

        /// <summary>
        /// Get API key from session
        /// </summary>
        public static async Task<string?> GetApiKeyAsync()
        {
            var session = await LoadSessionAsync();
            return session?.ApiKey;
        }
    }
}
