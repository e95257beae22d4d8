/*
 * Checks how AIPromptService builds prompts from configuration. Each prompt text comes from a
 * Prompts:<type> key, placeholders are filled from the code and a context dictionary, and missing
 * or empty entries fall back to built-in defaults.
 */
using Microsoft.Extensions.Configuration;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;

namespace SODA_PLUS.Tests;

public class AIReviewPromptTests
{
    /// <summary>
    /// Each pair becomes a Prompts:Key entry in an in-memory configuration, so a test defines only
    /// the prompts it names.
    /// </summary>
    private static AIPromptService Service(params (string Key, string Value)[] prompts) =>
        new(new ConfigurationBuilder()
            .AddInMemoryCollection(prompts.Select(p => KeyValuePair.Create("Prompts:" + p.Key, (string?)p.Value)))
            .Build());

    [Fact]
    public void BuildsTheConfiguredPromptWithCodeAndContext()
    {
        // Worked example: {sqlCode} becomes SELECT 1, {env} becomes PROD, and {gone}, whose value
        // is null, becomes empty, giving "Check SELECT 1 on PROD.".
        var service = Service(("SecurityAnalysis", "Check {sqlCode} on {env}{gone}."));

        var prompt = service.BuildPrompt(AIPromptType.SecurityAnalysis, "Procedure", "SELECT 1",
            new Dictionary<string, object> { ["env"] = "PROD", ["gone"] = null! });

        Assert.Equal("Check SELECT 1 on PROD.", prompt);
    }

    [Fact]
    public void UnsetOrEmptyPromptFallsBackToTheDefault()
    {
        // An empty Summary text counts as unset, so the default is used, followed by a blank line
        // and the code.
        var service = Service(("Summary", ""));

        Assert.Equal("Analyze this SQL object.\n\nSELECT 1", service.BuildPrompt(AIPromptType.Summary, "View", "SELECT 1"));
        var performance = service.BuildPrompt(AIPromptType.PerformanceAnalysis, "View", "SELECT 2");
        Assert.StartsWith("Analyze the performance characteristics", performance);
        Assert.EndsWith("\n\nSELECT 2", performance);
    }

    [Fact]
    public void DeeperImprovementsReplaceOnlyTheirOwnBracketedText()
    {
        const string text = "A [reference a specific improvement, e.g., 'parameterize the executable path'] " +
                            "B [paste your revised code based on prior suggestions]";
        // Both types share one text, yet each may fill only its own bracketed placeholder from the
        // context. With an empty context, both brackets stay as written.
        var service = Service(("DeeperImprovements3", text), ("DeeperImprovements4", text));
        var context = new Dictionary<string, object> { ["specificImprovement"] = "add an index", ["revisedCode"] = "SELECT 2" };

        Assert.Equal("A add an index B [paste your revised code based on prior suggestions]",
            service.BuildPrompt(AIPromptType.DeeperImprovements3, "Procedure", "", context));
        Assert.Equal("A [reference a specific improvement, e.g., 'parameterize the executable path'] B SELECT 2",
            service.BuildPrompt(AIPromptType.DeeperImprovements4, "Procedure", "", context));
        Assert.Equal(text, service.BuildPrompt(AIPromptType.DeeperImprovements3, "Procedure", "", new Dictionary<string, object>()));
    }

    [Fact]
    public void OnlyConfiguredPromptsAreAvailableOrSupported()
    {
        // BestPractices is configured as an empty string, so only Testing and Summary count, and
        // they are expected in a fixed order rather than the order configured.
        var service = Service(("Testing", "T {sqlCode}"), ("Summary", "S {sqlCode}"), ("BestPractices", ""));

        Assert.Equal(new[] { AIPromptType.Summary, AIPromptType.Testing }, service.GetAvailablePromptTypes());
        Assert.True(service.IsPromptSupported(AIPromptType.Testing, "Table"));
        Assert.False(service.IsPromptSupported(AIPromptType.BestPractices, "Table"));
        Assert.False(service.IsPromptSupported(AIPromptType.SecurityAnalysis, "Table"));
        // An unconfigured type is not supported, yet GetPrompt still returns non-empty default
        // text for it.
        Assert.NotEmpty(service.GetPrompt(AIPromptType.SecurityAnalysis, "Table"));
    }
}
