/*
 * Encrypts a password into Base64 text with Windows DPAPI under the current user's scope and no
 * extra entropy, and reverses it. Only the same Windows user can decrypt the value. Text that is
 * not valid Base64, or that another user encrypted, throws on decryption.
 */
using System.Security.Cryptography;
using System.Text;

namespace SODA_PLUS_MAIN
{
    /// <summary>
    /// Stored server passwords: DPAPI for the current user, kept as Base64 text
    /// </summary>
    public static class CredentialManager
    {
        public static string EncryptPassword(string password)
        {
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            var decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedPassword), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
