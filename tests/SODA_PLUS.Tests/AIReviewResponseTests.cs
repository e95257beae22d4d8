/*
 * Checks AIResponseParser and AIResponseHtmlFormatter. Parsing lifts bullet lines into Insights
 * and numbered lines into ActionItems, and judges whether the content is long enough. Display
 * formatting adds a titled header, while HTML formatting numbers code blocks, escapes text and
 * shows a success or error badge.
 */
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;

namespace SODA_PLUS.Tests;

public class AIReviewResponseTests
{
    private readonly AIResponseParser _parser = new();

    [Fact]
    public void ParsesInsightsAndActionItemsIntoMetadata()
    {
        // Lines starting with -, * or • are expected as insights and numbered lines as action
        // items, each without its marker; the heading line belongs to neither.
        var response = _parser.ParseResponse("Findings:\n- Missing index\n* Cursor used\n• No schema\n1. Add index\n2. Replace cursor\n", AIPromptType.Summary);

        Assert.True(response.IsSuccess);
        Assert.Null(response.ErrorMessage);
        Assert.Equal(new[] { "Missing index", "Cursor used", "No schema" }, (List<string>)response.Metadata["Insights"]);
        Assert.Equal(new[] { "Add index", "Replace cursor" }, (List<string>)response.Metadata["ActionItems"]);
    }

    [Fact]
    public void ShortContentIsInvalidButStillGetsMetadata()
    {
        var response = _parser.ParseResponse("too short", AIPromptType.Testing);

        Assert.False(response.IsSuccess);
        Assert.Equal("Response content appears to be incomplete or invalid", response.ErrorMessage);
        // The keys are sorted before comparing, so the order in which the parser adds them does
        // not matter.
        Assert.Equal(new[] { "ActionItems", "Insights", "WordCount" }, response.Metadata.Keys.Order());
        Assert.Equal(2, response.Metadata["WordCount"]);
        Assert.Empty((List<string>)response.Metadata["Insights"]);
        // "too short" has nine characters and fails, while "ten chars!" has ten and passes, so
        // these tests pin the length limit between them; whitespace alone fails.
        Assert.True(_parser.ValidateResponse("ten chars!"));
        Assert.False(_parser.ValidateResponse("          \n  "));
        Assert.Empty(_parser.ExtractInsights(" "));
    }

    [Fact]
    public void FormatForDisplayAddsHeaderOrPlaceholder()
    {
        // The body is trimmed and placed under a header that spells the prompt type as separate
        // words, followed by a completion footer.
        var text = _parser.FormatForDisplay("  body  ", AIPromptType.LowHangingImprovements);

        Assert.StartsWith("=== Low Hanging Improvements ===\nbody\n\n--- Analysis completed at ", text);
        Assert.StartsWith("=== Deeper Improvements 1 ===\n", _parser.FormatForDisplay("x", AIPromptType.DeeperImprovements1));
        // Whitespace-only content gives the placeholder instead of a header.
        Assert.Equal("No content available.", _parser.FormatForDisplay(" \n ", AIPromptType.Summary));
    }

    [Fact]
    public void HtmlNumbersCodeBlocksPerPageWithCopyButtons()
    {
        var formatter = new AIResponseHtmlFormatter();
        // Two fenced blocks, one tagged sql and one bare: their ids must be 0 and 1, no third id
        // may appear, and the < inside must come out escaped.
        const string content = "## Fix\n```sql\nSELECT a < b\n```\n```\nGO\n```";

        var html = formatter.FormatAsHtml(content, AIPromptType.DeeperImprovements2);

        Assert.Contains("<title>AI Analysis - Deeper Improvements 2</title>", html);
        // ReplaceLineEndings makes the match independent of whichever newline the HTML uses.
        Assert.Contains("<pre id=\"codeblock-0\" class=\"line-numbers\"><code>\n<button class=\"copy-button\" onclick=\"copyCode(this, 'codeblock-0')\">", html.ReplaceLineEndings("\n"));
        Assert.Contains("copyCode(this, 'codeblock-1')", html);
        Assert.Contains("SELECT a &lt; b", html);
        Assert.DoesNotContain("codeblock-2", html);
        // A fresh call starts numbering at 0 again, so the ids count within one page.
        Assert.Contains("'codeblock-0'", formatter.FormatAsHtml("```\nx\n```", AIPromptType.Summary));
    }

    [Fact]
    public void HtmlLeavesCodeBlockLinesAndSnakeCaseIdentifiersAlone()
    {
        var formatter = new AIResponseHtmlFormatter();
        // Inside the fence the dash line must survive unchanged. Outside it, backticks become code
        // and only the underscores around "not" become emphasis, leaving customer_id as written.
        const string content = "```sql\n------ Step 1\nSELECT 1\n```\nJoin `order_id` to customer_id, _not_ both";

        var html = formatter.FormatAsHtml(content, AIPromptType.Summary).ReplaceLineEndings("\n");

        Assert.Contains("------ Step 1\nSELECT 1\n</code></pre>", html);
        Assert.Contains("<p>Join <code>order_id</code> to customer_id, <em>not</em> both</p>", html);
    }

    [Fact]
    public void HtmlHeaderBadgeFollowsSuccess()
    {
        var formatter = new AIResponseHtmlFormatter();

        // Only a passed response may add the success badge and a Generated timestamp. A failed one
        // shows the error badge, and no response at all shows neither.
        var success = formatter.FormatAsHtml("ok", AIPromptType.Summary, new AIResponse { IsSuccess = true, Timestamp = new DateTime(2025, 1, 2, 3, 4, 5) });
        var failure = formatter.FormatAsHtml("ok", AIPromptType.Summary, new AIResponse { IsSuccess = false });
        var none = formatter.FormatAsHtml("ok", AIPromptType.Summary);

        Assert.Contains("badge badge-success", success);
        Assert.Contains("Generated: 2025-01-02 03:04:05", success);
        // The checks end with a quote so they match a class attribute value rather than any other
        // mention of the class name.
        Assert.DoesNotContain("badge-error\"", success);
        Assert.Contains("badge badge-error", failure);
        Assert.DoesNotContain("badge-success\"", failure);
        Assert.DoesNotContain("class=\"timestamp\"", none);
        Assert.DoesNotContain("<span class=\"badge", none);
    }
}
