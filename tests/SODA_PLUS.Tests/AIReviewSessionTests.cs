/*
 * Checks AISessionService with no AI back end: the service is built with a real prompt service and
 * parser but an empty service container. Each test records the status messages raised while
 * sessions are created, looked up, closed and prompted.
 */
using System.ComponentModel.Design;
using Microsoft.Extensions.Configuration;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;
using SODA_PLUS_DEPENDENCIES.Models;

namespace SODA_PLUS.Tests;

public class AIReviewSessionTests
{
    // No AI services are registered: a prompt on a known session gets the service's own reply text.
    private readonly AISessionService _service = new(
        new AIPromptService(new ConfigurationBuilder().Build()), new AIResponseParser(), new ServiceContainer());

    private readonly List<string> _statuses = new();

    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts with its own service and an
    /// empty status list.
    /// </summary>
    public AIReviewSessionTests() => _service.SessionStatusChanged += (_, status) => _statuses.Add(status);

    private Task<AIConversation> Create() =>
        _service.CreateSessionAsync(new ObjectInfo { FullName = "dbo.usp_Load", Environment = "DEV" }, "Server=.;");

    [Fact]
    public async Task CreatedSessionIsFoundAndActive()
    {
        var session = await Create();

        Assert.Same(session, await _service.GetSessionAsync(session.SessionId));
        Assert.Contains(session, await _service.GetActiveSessionsAsync());
        Assert.Equal("AI Review: dbo.usp_Load", session.Title);
        // The object's Environment is copied into the session context.
        Assert.Equal("DEV", session.Context["Environment"]);
        Assert.Equal(new[] { "Created session for dbo.usp_Load" }, _statuses);
    }

    [Fact]
    public async Task UnknownSessionThrowsOnSendPrompt()
    {
        await Create();

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SendPromptAsync("no-such-id", "Hello"));
        // Sending to an unknown id throws, while looking it up only returns null.
        Assert.Null(await _service.GetSessionAsync("no-such-id"));
    }

    [Fact]
    public async Task ClosedSessionIsKeptAndStillTakesPromptsButIsNotListed()
    {
        var session = await Create();
        await _service.CloseSessionAsync(session.SessionId);
        // Closing an unknown id is accepted and raises no status, so exactly two statuses are
        // recorded.
        await _service.CloseSessionAsync("no-such-id");

        Assert.False(session.IsActive);
        Assert.Empty(await _service.GetActiveSessionsAsync());
        Assert.Same(session, await _service.GetSessionAsync(session.SessionId));
        Assert.Equal("Closed session: AI Review: dbo.usp_Load", _statuses.Last());
        Assert.Equal(2, _statuses.Count);

        // A closed session still takes a prompt. The reply keeps the requested prompt type, and
        // both prompt and reply are appended to the session's messages.
        var response = await _service.SendPromptAsync(session.SessionId, "Explain it", AIPromptType.Testing);
        Assert.Equal("AI services not available for custom prompt.", response.Content);
        Assert.Equal(AIPromptType.Testing, response.PromptType);
        Assert.Equal(new[] { "Explain it", response.Content }, session.Messages.Select(m => m.Content));
    }
}
