/*
 * Drives the API client against the stub backend of FunctionsApiFixture. It covers sign-in saving
 * a session that UserSessionManager reads, register and login errors, analysis with usage figures,
 * a stale session token and the health check. The 'UserSession' collection keeps these facts from
 * running in parallel with UserSessionManagerTests, since both use the saved session.
 */
using System.Net;
using System.Net.Sockets;
using FunctionsApi;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS.Tests;

[Collection("UserSession")]
public class SodaPlusApiClientTests(FunctionsApiFixture api) : IClassFixture<FunctionsApiFixture>
{
    [Fact]
    public async Task LoginIsSavedAndReadBackByTheParts()
    {
        var (_, login) = await api.SignInAsync();

        // Each part is read from the session file that sign-in writes, with the model settings
        // coming from the stub.
        Assert.Equal(login.ApiKey, UserSessionManager.GetApiKey());
        Assert.Equal(login.SessionToken, UserSessionManager.GetSessionToken());
        Assert.Equal(api.Stub.ChatEndpoint, UserSessionManager.GetApiEndpoint());
        Assert.Equal(FunctionsApiStub.ModelName, UserSessionManager.GetModelName());
        Assert.Equal(FunctionsApiStub.Temperature, UserSessionManager.GetTemperature());
        Assert.Equal(FunctionsApiStub.MaxTokens, UserSessionManager.GetMaxTokens());
    }

    [Fact]
    public async Task RegisterAndLoginFailuresAreInvalidOperation()
    {
        var client = api.Client();
        // ThrowsAsync requires exactly InvalidOperationException and does not accept a subclass.
        async Task<string> Failure(Func<Task> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

        // A new GUID gives an unused email, so the first register succeeds and the second one is a
        // duplicate.
        var email = $"{Guid.NewGuid():N}@example.test";
        await client.RegisterAsync(email, "Ada");
        Assert.Contains("User already exists", await Failure(() => client.RegisterAsync(email, "Ada")));
        Assert.Contains("User not found", await Failure(() => client.LoginAsync("nobody@example.test")));

        // An empty key pool makes registration fail, and finally restores the pool for other facts
        // that share the fixture.
        api.Stub.KeyPoolSize = 0;
        try
        {
            Assert.Contains("No API keys available", await Failure(() => client.RegisterAsync("late@example.test", "Bo")));
        }
        finally
        {
            api.Stub.KeyPoolSize = 100;
        }
    }

    [Fact]
    public async Task AnalyzesWithTheSavedTokenAndReportsUsage()
    {
        var (_, login) = await api.SignInAsync();
        const string code = "CREATE PROCEDURE dbo.usp_Load AS\nSELECT * FROM dbo.Orders\nEXEC dbo.usp_Log";

        var result = await api.Client().AnalyzeAsync(login.UserId, "Review it", code, "BestPractices", "dbo.usp_Load", "DEV");

        Assert.Equal(FunctionsApiStub.BuildReview(code), result.Analysis);
        Assert.True(result.UsageTracking.TokensUsed > 0);
        // The remaining usage is the monthly limit minus the tokens this call used.
        Assert.Equal(FunctionsApiStub.MonthlyLimit - result.UsageTracking.TokensUsed, result.UsageTracking.RemainingThisMonth);
    }

    [Fact]
    public async Task TokenOfAnEarlierLoginIsSessionInvalid()
    {
        var (email, first) = await api.SignInAsync();
        var client = api.Client();
        await client.LoginAsync(email); // the backend now holds a new token; the saved session keeps the first
        Assert.Equal(first.SessionToken, UserSessionManager.GetSessionToken());

        // The client sends the first token saved in the session, which the backend has replaced,
        // and reports that as UnauthorizedAccessException.
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => client.AnalyzeAsync(first.UserId, "Review it", "SELECT 1", "Summary", "dbo.usp_Load", "DEV"));
        Assert.Equal("SESSION_INVALID", error.Message);
    }

    [Fact]
    public async Task HealthCheckIsTrueOnTheBackendAndFalseWhereNothingListens()
    {
        Assert.True(await api.Client().HealthCheckAsync());

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // With the same free-port probe, the health check returns false instead of throwing when
        // the connection is refused.
        Assert.False(await api.Client($"http://127.0.0.1:{port}/api").HealthCheckAsync());
    }
}
