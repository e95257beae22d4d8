/*
 * Checks the stored user session: a saved login reads back through the session service and, after
 * a refresh, through the session manager's getters. A session file of 64 zero bytes loads as null
 * and leaves no session, and a password survives an encrypt-decrypt round trip.
 */
using System.IO;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_MAIN;
using SODA_PLUS_MAIN.Models.ApiClient;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS.Tests;

/// <summary>
/// xUnit runs tests of one collection one at a time, since they share stored session state.
/// </summary>
[Collection("UserSession")]
public class UserSessionServiceTests
{
    [Fact]
    public async Task SavedLoginReadsBackInBothParts()
    {
        var login = new UserLoginResponse
        {
            UserId = Guid.NewGuid(), DisplayName = "Grace", ApiKey = "key-2", SessionToken = "token-2",
            ApiEndpoint = "http://127.0.0.1:2/v1/chat/completions", ModelName = "model-y", Temperature = 0.5,
            MaxTokens = 1200, UsageThisMonth = 7, MonthlyLimit = 100
        };
        await UserSessionService.SaveSessionAsync(login);

        var loaded = await UserSessionService.LoadSessionAsync();
        Assert.NotNull(loaded);
        // One tuple compares four fields at once.
        Assert.Equal((login.UserId, "Grace", 7, 100), (loaded.UserId, loaded.DisplayName, loaded.UsageThisMonth, loaded.MonthlyLimit));
        Assert.Equal(login.UserId, await UserSessionService.GetUserIdAsync());

        // The refresh comes before the getters so they return the just-saved values.
        UserSessionManager.RefreshSession();
        Assert.Equal(("key-2", "token-2", "Grace", "http://127.0.0.1:2/v1/chat/completions", "model-y", 0.5, 1200),
            (UserSessionManager.GetApiKey(), UserSessionManager.GetSessionToken(), UserSessionManager.GetDisplayName(),
             UserSessionManager.GetApiEndpoint(), UserSessionManager.GetModelName(), UserSessionManager.GetTemperature(),
             UserSessionManager.GetMaxTokens()));
    }

    [Fact]
    public async Task UnreadableSessionFileIsDeleted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TestEnvironment.SessionFile)!);
        // Zero bytes cannot parse as a session, so load must return null rather than throw.
        await File.WriteAllBytesAsync(TestEnvironment.SessionFile, new byte[64]);

        Assert.Null(await UserSessionService.LoadSessionAsync());
        Assert.False(UserSessionService.HasSession());
    }

    [Fact]
    public void StoredPasswordDecrypts()
    {
        // The space and non-ASCII letter check that the text encoding survives.
        var encrypted = CredentialManager.EncryptPassword("p@ss wörd");

        Assert.NotEqual("p@ss wörd", encrypted);
        Assert.Equal("p@ss wörd", CredentialManager.DecryptPassword(encrypted));
    }
}
