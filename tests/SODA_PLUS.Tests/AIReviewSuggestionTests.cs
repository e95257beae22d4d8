/*
 * Pins how ImprovementParserService turns free-form AI review text into numbered groups, sub-items
 * and suggestions, including which text it drops and which defaults it fills in. Each fact feeds
 * literal input to one entry point: the '### Category:' layout, the ParseImprovements fallbacks,
 * the built-in sample, or ParseSuggestions with numbered items or bullets.
 */
using SODA_PLUS_AI_REVIEW.Services;

namespace SODA_PLUS.Tests;

public class AIReviewSuggestionTests
{
    /// <summary>
    /// xUnit creates a new class instance for each fact, so every fact gets its own parser and no
    /// state carries over.
    /// </summary>
    private readonly ImprovementParserService _parser = new();

    [Fact]
    public void ParsesTheStructuredLayout()
    {
        // Text before the first category header is dropped, a Rationale seen before any
        // Description still opens a suggestion, and an unlabeled line continues the current
        // Description.
        var groups = _parser.ParseImprovementsStructured(string.Join("\n",
            "Here is my review.", "Description: before any header",
            "### Category: Indexing", "Brief intro: Index work",
            "Rationale: stated first",
            "Description: Add an index", "on two columns",
            "Rationale: Fewer scans", "Priority: High", "Estimated Effort: Low",
            "Example Code:", "```sql", "  CREATE INDEX IX ON T(A);", "  GO", "```",
            "### Category: Style", "Description: Use schema names"));

        Assert.Equal(new[] { ("1", "Indexing"), ("2", "Style") }, groups.Select(g => (g.Number, g.Title)));
        Assert.Equal("Index work", groups[0].Intro);
        var (early, index) = (groups[0].Suggestions[0], groups[0].Suggestions[1]);
        // The later Description line opened a second suggestion instead of filling this one, so
        // this one's Description stays empty.
        Assert.Equal(("1", "", "stated first"), (early.Number, early.Description, early.Rationale));
        // The continuation line is joined with one space, and 'Estimated Effort:' fills Effort.
        Assert.Equal(("2", "Add an index on two columns", "Fewer scans", "High", "Low"),
            (index.Number, index.Description, index.Rationale, index.Priority, index.Effort));
        // The fence lines are dropped and inner indentation is kept. The lines are joined by a
        // newline, with no newline at the end.
        Assert.Equal("  CREATE INDEX IX ON T(A);\n  GO", index.ExampleCode);
        Assert.All(groups[0].Suggestions, s => Assert.Equal(("Indexing", "Pending"), (s.Category, s.Status)));
        // Suggestion numbering restarts at 1 in each group.
        Assert.Equal(("1", "Use schema names", "Style"),
            (groups[1].Suggestions.Single().Number, groups[1].Suggestions[0].Description, groups[1].Suggestions[0].Category));
        // With no header there is no group to hold anything, so even a Description line gives an
        // empty result.
        Assert.Empty(_parser.ParseImprovementsStructured("Description: no header at all"));
    }

    [Fact]
    public void ParseImprovementsTriesSectionsThenNumberedSectionsThenWholeText()
    {
        // The intro and the Overview section are dropped. Plain body lines form one Description
        // joined by newlines, and '- **Label**:' lines become sub-items typed by their label.
        var sections = _parser.ParseImprovements(
            "Intro\n### Overview\nFine.\n### Performance Improvements\nUse an index.\nAvoid scans.\n### Security Fix\n- **Issue**: injection\n- **Fix**: parameters\n");
        Assert.Equal(new[] { ("1", "Performance Improvements"), ("2", "Security Fix") }, sections.Select(g => (g.Number, g.Title)));
        Assert.Equal(("Description", "Use an index.\nAvoid scans."), (sections[0].SubItems.Single().Type, sections[0].SubItems[0].Content));
        Assert.Equal(new[] { ("Issue", "injection"), ("Fix", "parameters") }, sections[1].SubItems.Select(s => (s.Type, s.Content)));

        // Without '###' headings, the '# N.' headings are used and keep their own numbers. A
        // 'Label:' line gives its type to the content on the next line.
        var numbered = _parser.ParseImprovements("# 1. Add index\nOn the date column\nChange:\nCREATE INDEX\n# 2. Drop cursor\nWhy beneficial:\nFaster");
        Assert.Equal(new[] { ("1", "Add index"), ("2", "Drop cursor") }, numbered.Select(g => (g.Number, g.Title)));
        Assert.Equal(new[] { ("Description", "On the date column"), ("Change", "CREATE INDEX") }, numbered[0].SubItems.Select(s => (s.Type, s.Content)));
        // The label is title-cased, so 'Why beneficial' becomes 'Why Beneficial'.
        Assert.Equal(("Why Beneficial", "Faster"), (numbered[1].SubItems.Single().Type, numbered[1].SubItems[0].Content));

        // With no recognised structure, the whole text becomes one Content sub-item in a group
        // titled AI Response.
        var whole = _parser.ParseImprovements("Looks fine to me.").Single();
        Assert.Equal(("1", "AI Response", "Content", "Looks fine to me."), (whole.Number, whole.Title, whole.SubItems.Single().Type, whole.SubItems[0].Content));
    }

    [Fact]
    public void BestPracticesSampleGivesStrengthsAndNumberedCategories()
    {
        var groups = _parser.TestParseWithSample();

        // Strengths comes first, with Number '?', ahead of the numbered categories, and its
        // sub-items carry Category 'Strength'.
        Assert.Equal(new[] { ("?", "Strengths"), ("1", "Code Quality and Maintainability"), ("2", "Logic and Functionality") },
            groups.Select(g => (g.Number, g.Title)));
        Assert.Equal(new[] { "Purpose and Functionality", "Parameter Flexibility", "Transaction Awareness" }, groups[0].SubItems.Select(s => s.Type));
        Assert.All(groups[0].SubItems, s => Assert.Equal("Strength", s.Category));
        // The change description is built from the group title in lower case.
        Assert.Equal("Improvements needed in code quality and maintainability", groups[1].ChangeDescription);
        Assert.Equal(2, groups[1].SubItems.Count(s => s.Type == "Issue"));
        Assert.StartsWith("Commented-Out Code: The block", groups[1].SubItems[0].Content);
        Assert.Equal(new[] { "Moderate to Major (depending on context).", "Minor." },
            groups[2].SubItems.Where(s => s.Type == "Severity").Select(s => s.Content));
        Assert.Equal(new[] { "Delete unnecessary comments and code. If this is auto-generated, avoid committing it.", "Reformat for readability (e.g., consistent 4-space indents)." },
            groups[1].SubItems.Where(s => s.Type == "Fix").Select(s => s.Content));
    }

    [Fact]
    public void ParsesNumberedSuggestionsWithTheirDetailsElseBullets()
    {
        // Priority and Why values are lower-cased and Example code keeps its case. A missing
        // Priority or Effort becomes 'Medium', and the text after the blank line starts no third
        // item.
        var numbered = _parser.ParseSuggestions("Intro\n1. Add an index\nPriority: High\nWhy: Fewer scans\nExample code: CREATE INDEX IX ON T(A)\n2. Drop the cursor\n\nThat is all.");
        Assert.Equal(("1", "Add an index", "high", "Medium", "fewer scans", "CREATE INDEX IX ON T(A)"),
            (numbered[0].Number, numbered[0].Description, numbered[0].Priority, numbered[0].Effort, numbered[0].Rationale, numbered[0].ExampleCode));
        Assert.Equal(("2", "Drop the cursor", "Medium"), (numbered[1].Number, numbered[1].Description, numbered[1].Priority));
        Assert.Equal(2, numbered.Count);

        // With no numbered items, '-' and '*' bullets become suggestions numbered in order, and an
        // indented 'Effort:' line belongs to the bullet above it.
        var bullets = _parser.ParseSuggestions("Points:\n- Use SET NOCOUNT ON\n  Effort: Low\n* Avoid SELECT *");
        Assert.Equal(new[] { ("1", "Use SET NOCOUNT ON", "low"), ("2", "Avoid SELECT *", "Medium") },
            bullets.Select(s => (s.Number, s.Description, s.Effort)));
    }
}
