using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SODA_PLUS_DEPENDENCIES.Services;

/// <summary>
/// Reads the login session that the main program's UserSessionService saves (same file, DPAPI
/// entropy and JSON names). Values are read once and kept until RefreshSession; a missing or
/// unreadable file is no session, and nothing here throws.
/// </summary>
public static class UserSessionManager
{
    private static readonly string SessionFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SODA_PLUS",
        "user_session.dat"
    );

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SODA_PLUS_v2025");

    private static readonly object SyncRoot = new();
    private static SessionValues? _session;

    public static string? GetApiKey() => Session.ApiKey;
    public static string? GetSessionToken() => Session.SessionToken;
    public static string? GetDisplayName() => Session.DisplayName;
    public static string? GetApiEndpoint() => Session.ApiEndpoint;
    public static string? GetModelName() => Session.ModelName;
    public static double? GetTemperature() => Session.Temperature;
    public static int? GetMaxTokens() => Session.MaxTokens;

    public static bool HasValidSession() =>
        !string.IsNullOrEmpty(GetApiKey()) && !string.IsNullOrEmpty(GetSessionToken());

    /// <summary>
    /// Drops the kept values, so the next call reads the file again.
    /// </summary>
    public static void RefreshSession()
    {
        lock (SyncRoot)
        {
            _session = null;
        }
    }

    private static SessionValues Session
    {
        get
        {
            lock (SyncRoot)
            {
                return _session ??= Load();
            }
        }
    }

    private static SessionValues Load()
    {
        try
        {
            if (!File.Exists(SessionFilePath))
                return new SessionValues();

            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(SessionFilePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SessionValues>(Encoding.UTF8.GetString(decrypted)) ?? new SessionValues();
        }
        catch (Exception)
        {
            return new SessionValues();
        }
    }

    /// <summary>
    /// The part of the saved UserLoginResponse that this part reads, under the same names.
    /// </summary>
    private sealed class SessionValues
    {
        public string? ApiKey { get; set; }
        public string? SessionToken { get; set; }
        public string? DisplayName { get; set; }
        public string? ApiEndpoint { get; set; }
        public string? ModelName { get; set; }
        public double? Temperature { get; set; }
        public int? MaxTokens { get; set; }
    }
}
