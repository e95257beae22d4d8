/*
 * Exercises the AI review and chart services against the functions API fixture. Each test signs in
 * through the fixture, builds the AI services the way the program registers them, and checks the
 * analyses, follow-up prompts, failures and chart replies that come back. Several tests overwrite
 * or delete the saved user session, so later steps depend on what that shared session holds at the
 * time.
 */
using FunctionsApi;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;
using SODA_PLUS_CHARTING;
using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_MAIN.Services;
using ChartApi = SODA_PLUS_CHARTING.Services.ApiService;
using KeyProvider = SODA_PLUS_CHARTING.Services.GrokKeyProvider;

namespace SODA_PLUS.Tests;

/// <summary>
/// xUnit never runs two tests of the UserSession collection at the same time, which keeps these
/// tests from changing the shared saved session under one another.
/// </summary>
[Collection("UserSession")]
public class AIJobsTests(FunctionsApiFixture api) : IClassFixture<FunctionsApiFixture>
{
    // Registered as the program registers the AI review services.
    private static ServiceProvider Services(bool disableGrok = false)
    {
        // Only DisableGrok is set, written as "True" or "False" from the bool; the
        // disabled-analysis test expects "True" to give the disabled message.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection([KeyValuePair.Create("DisableGrok", (string?)disableGrok.ToString())])
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<IAIConfigurationService, AIConfigurationService>();
        services.AddSingleton<IAIPromptService, AIPromptService>();
        services.AddSingleton<IAIResponseParser, AIResponseParser>();
        services.AddSingleton<IAISessionService, AISessionService>();
        // AddHttpClient registers the Grok service as a typed client, so each resolve gets an
        // HttpClient from the client factory.
        services.AddHttpClient<IGrokAPIService, GrokAPIService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Every analysis uses the same object name, object type and BestPractices prompt; only the
    /// code varies.
    /// </summary>
    private static Task<AIResponse> AnalyzeAsync(ServiceProvider services, string code) =>
        services.GetRequiredService<IAISessionService>().AnalyzeObjectAsync(new AIRequest
        {
            ObjectName = "dbo.usp_Load", ObjectType = "Procedure", Code = code, PromptType = AIPromptType.BestPractices,
        });

    [Fact]
    public async Task AnalysisComesBackAsOneSuggestionPerStatement()
    {
        await api.SignInAsync();
        using var services = Services();

        // After the CREATE line the body holds two statements, one per line, with the second one
        // indented. The test expects a count of 2, and each description quotes its statement
        // without the leading spaces.
        var response = await AnalyzeAsync(services, "CREATE PROCEDURE dbo.usp_Load AS\nSELECT * FROM dbo.Orders\n  UPDATE dbo.Orders SET Done = 1");

        Assert.True(response.IsSuccess);
        // The content must parse into exactly two groups, Summary and Statements, and every
        // statement suggestion must be Medium priority, Low effort.
        var groups = new ImprovementParserService().ParseImprovementsStructured(response.Content);
        Assert.Equal(["Summary", "Statements"], groups.Select(g => g.Title));
        Assert.Equal("Found 2 SQL statements.", groups[0].Intro);
        Assert.Equal(["Review statement \"SELECT * FROM dbo.Orders\"", "Review statement \"UPDATE dbo.Orders SET Done = 1\""],
            groups[1].Suggestions.Select(s => s.Description));
        Assert.All(groups[1].Suggestions, s => Assert.Equal(("Medium", "Low", "Statements"), (s.Priority, s.Effort, s.Category)));
    }

    [Fact]
    public async Task DisabledOrLoggedOutAnalysisGivesItsText()
    {
        await api.SignInAsync();
        using (var disabled = Services(disableGrok: true))
            Assert.Equal("Grok AI is disabled in configuration.", (await AnalyzeAsync(disabled, "SELECT 1")).ErrorMessage);

        // Once the saved session is deleted and the manager refreshed, the test expects the
        // not-configured message.
        UserSessionService.DeleteSession();
        UserSessionManager.RefreshSession();
        using var services = Services();
        Assert.Equal("Grok AI is not properly configured. Please check your API key and endpoint settings.",
            (await AnalyzeAsync(services, "SELECT 1")).ErrorMessage);
    }

    [Fact]
    public async Task ChatFailureIsAFailedAnalysisAndAFailedPrompt()
    {
        var (_, login) = await api.SignInAsync();
        // A wrong key is saved into the session, so both the analysis and the follow-up prompt are
        // expected to fail, and the analysis must carry Unauthorized in its error.
        login.ApiKey = "wrong-key";
        await UserSessionService.SaveSessionAsync(login);
        UserSessionManager.RefreshSession();
        using var services = Services();
        var sessions = services.GetRequiredService<IAISessionService>();
        var received = 0;
        // Counts ResponseReceived events; neither the failed analysis nor the failed prompt may
        // raise one.
        sessions.ResponseReceived += (_, _) => received++;
        var conversation = await sessions.CreateSessionAsync(new ObjectInfo { FullName = "dbo.usp_Load" }, "Server=.;");

        var response = await AnalyzeAsync(services, "SELECT 1");
        await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.SendPromptAsync(conversation.SessionId, "SELECT 2"));

        Assert.False(response.IsSuccess);
        Assert.Contains("Unauthorized", response.ErrorMessage);
        Assert.Equal(0, received);
        // The failed prompt still leaves the user's message in the conversation, but no assistant
        // reply.
        Assert.Equal([("user", "SELECT 2")], conversation.Messages.Select(m => (m.Role, m.Content)));
    }

    [Fact]
    public async Task FollowUpPromptIsAnsweredAndKeptInTheConversation()
    {
        await api.SignInAsync();
        using var services = Services();
        var sessions = services.GetRequiredService<IAISessionService>();
        var conversation = await sessions.CreateSessionAsync(new ObjectInfo { FullName = "dbo.usp_Load" }, "Server=.;");
        // The second line carries a statement. The reply must quote it and be stored after the
        // prompt as the assistant message.
        const string prompt = "And this one?\nDELETE FROM dbo.Orders";

        var response = await sessions.SendPromptAsync(conversation.SessionId, prompt);

        Assert.Contains("Review statement \"DELETE FROM dbo.Orders\"", response.Content);
        Assert.Equal([("user", prompt), ("assistant", response.Content)], conversation.Messages.Select(m => (m.Role, m.Content)));
    }

    [Fact]
    public async Task AIChartCallAnswersWithTheGraphUsingTheSessionsSettings()
    {
        await api.SignInAsync();
        // The configuration is empty, so nothing here sets the key, endpoint, model or
        // temperature; the call is still expected to succeed after sign-in.
        var config = new ConfigurationBuilder().Build();
        var chart = new ChartGenerationService().GenerateDependencyChart("dbo.vw_OpenOrders", "View", new DependencyData());

        // The messages ChartWindow sends.
        var answer = await ChartApi.SendMessageAsync((await KeyProvider.GetAsync(config, "DEV"))!, KeyProvider.GetApiEndpoint(config),
            [("system", "Answer only with a Mermaid graph TD that maps the dependencies of the SQL object."),
                ("user", $"SQL code:\nSELECT * FROM dbo.Orders\n\nDependency chart:\n{chart}")],
            KeyProvider.GetModel(config), KeyProvider.GetTemperature(config));

        // The answer must be exactly the chart that was sent inside the user message.
        Assert.Equal(chart, answer);
    }

    [Fact]
    public async Task ChartCallWithAWrongKeyIsWrapped()
    {
        // Assert.ThrowsAsync demands the exact type, so the wrong key must surface as a plain
        // Exception rather than a subclass, with the wrapper text at the start of its message.
        var error = await Assert.ThrowsAsync<Exception>(() => ChartApi.SendMessageAsync(
            "wrong-key", api.Stub.ChatEndpoint, [("user", "SELECT 1")], FunctionsApiStub.ModelName, FunctionsApiStub.Temperature));
        Assert.StartsWith("Error calling AI API", error.Message);
    }
}
