/*
 * Checks how UserSessionManager reads the encrypted session file: its fields, the copy it keeps
 * until RefreshSession, unreadable files, and a zero temperature passed on to the AI settings.
 * SaveFile only writes the file, so a fact can show that the manager still holds the old values;
 * WriteSession writes and then refreshes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using SODA_PLUS_AI_REVIEW.Services;
using SODA_PLUS_CHARTING.Services;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS.Tests;

[Collection("UserSession")]
public class UserSessionManagerTests
{
    // Written as the main program's UserSessionService writes it: its JSON names, DPAPI CurrentUser
    // with its entropy.
    private static void SaveFile(object session)
    {
        // The session directory may not exist yet in a fresh test environment.
        Directory.CreateDirectory(Path.GetDirectoryName(TestEnvironment.SessionFile)!);
        var json = JsonSerializer.Serialize(session);
        // Protect ties the bytes to the current Windows user and to this entropy, and reading them
        // back needs both.
        File.WriteAllBytes(TestEnvironment.SessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
            Encoding.UTF8.GetBytes("SODA_PLUS_v2025"), DataProtectionScope.CurrentUser));
    }

    private static void WriteSession(object session)
    {
        SaveFile(session);
        UserSessionManager.RefreshSession();
    }

    [Fact]
    public void ReadsTheSavedSession()
    {
        WriteSession(new
        {
            UserId = Guid.NewGuid(), DisplayName = "Ada", ApiKey = "key-1", SessionToken = "token-1",
            ApiEndpoint = "http://127.0.0.1:1/v1/chat/completions", ModelName = "model-x", Temperature = 0.3, MaxTokens = 900
        });

        Assert.True(UserSessionManager.HasValidSession());
        Assert.Equal("key-1", UserSessionManager.GetApiKey());
        Assert.Equal("token-1", UserSessionManager.GetSessionToken());
        Assert.Equal("Ada", UserSessionManager.GetDisplayName());
        Assert.Equal("http://127.0.0.1:1/v1/chat/completions", UserSessionManager.GetApiEndpoint());
        Assert.Equal("model-x", UserSessionManager.GetModelName());
        Assert.Equal(0.3, UserSessionManager.GetTemperature());
        Assert.Equal(900, UserSessionManager.GetMaxTokens());
    }

    [Fact]
    public void KeepsValuesUntilRefreshThenSeesReplacedOrDeletedFile()
    {
        WriteSession(new { ApiKey = "old-key", SessionToken = "old-token" });
        Assert.Equal("old-key", UserSessionManager.GetApiKey());

        SaveFile(new { ApiKey = "new-key", SessionToken = "new-token" });
        // The new file is not seen yet, because the manager keeps the values read at the last
        // refresh.
        Assert.Equal("old-key", UserSessionManager.GetApiKey());
        UserSessionManager.RefreshSession();
        Assert.Equal("new-key", UserSessionManager.GetApiKey());

        File.Delete(TestEnvironment.SessionFile);
        UserSessionManager.RefreshSession();
        // After the file is deleted, a refresh leaves no key and no valid session.
        Assert.Null(UserSessionManager.GetApiKey());
        Assert.False(UserSessionManager.HasValidSession());
    }

    [Fact]
    public void UnreadableOrIncompleteFileIsNoSession()
    {
        WriteSession(new { ApiKey = "key-only" });
        // An ApiKey without a SessionToken is not a valid session.
        Assert.False(UserSessionManager.HasValidSession());

        // Bytes that are not DPAPI-protected cannot be read, which counts as no session instead of
        // an error.
        File.WriteAllBytes(TestEnvironment.SessionFile, Encoding.UTF8.GetBytes("not encrypted"));
        UserSessionManager.RefreshSession();
        Assert.False(UserSessionManager.HasValidSession());
        Assert.Null(UserSessionManager.GetSessionToken());
    }

    [Fact]
    public void ZeroTemperatureIsASetting()
    {
        WriteSession(new
        {
            ApiKey = "key-1", SessionToken = "token-1", ApiEndpoint = "http://127.0.0.1:1/v1/chat/completions",
            ModelName = "model-x", Temperature = 0.0, MaxTokens = 900
        });
        // An empty configuration leaves the session as the only source of settings.
        var config = new ConfigurationBuilder().Build();

        // Zero is kept as a real temperature instead of being replaced by a default, both in the
        // key provider and in AIConfigurationService, which still reports itself configured.
        Assert.Equal(0.0, GrokKeyProvider.GetTemperature(config));
        var review = new AIConfigurationService(config);
        Assert.True(review.IsConfigured());
        Assert.Equal(0.0, review.GetTemperature());
    }
}
