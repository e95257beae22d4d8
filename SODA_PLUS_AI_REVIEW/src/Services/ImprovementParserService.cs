/*
 * Turns free-form AI review text into ImprovementGroup lists and Suggestion collections by
 * matching regex and line-based layouts, dropping to looser layouts when stricter ones find
 * nothing. ParseImprovements chains the keyword-section parser, the numbered-section parser and a
 * whole-text fallback. ParseBestPracticesResponse reads Strengths and Areas for Improvement blocks
 * and drops back to the keyword-section parser. ParseSuggestions reads numbered or bulleted lists,
 * and ParseImprovementsStructured walks lines with a small state machine keyed on Category,
 * Description and field labels. No state is kept between calls, and ParseImprovements,
 * ParseSuggestions and ParseBestPracticesResponse turn any exception into a single error entry
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using SODA_PLUS_AI_REVIEW.Models;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public class ImprovementParserService
    {
        /// <summary>
        /// Order matters: the keyword-section parser runs first, so a response with '###' headers
        /// containing a word such as "performance" never reaches the numbered parser, even if those
        /// headers are numbered.
        /// </summary>
        public List<ImprovementGroup> ParseImprovements(string aiResponse)
        {
            var improvements = new List<ImprovementGroup>();

            try
            {
                // First try to parse complex sectioned structure with subsections
                var complexSections = TryParseComplexStructure(aiResponse);
                // Any non-empty result ends the search; results from different strategies are
                // never merged.
                if (complexSections.Any())
                {
                    improvements.AddRange(complexSections);
                    return improvements;
                }

                // Try to parse numbered sections with subsections
                var sectionBasedResult = TryParseNumberedSections(aiResponse);
                if (sectionBasedResult.Any())
                {
                    improvements.AddRange(sectionBasedResult);
                    return improvements;
                }

                // Fallback parsing
                var fallbackResult = ParseAsFallback(aiResponse);
                if (fallbackResult != null)
                    improvements.Add(fallbackResult);
            }
            catch (Exception ex)
            {
                // A null response makes the first regex call throw ArgumentNullException, which
                // lands here, so callers get one "Parsing Error" group instead of an exception.
                improvements.Add(new ImprovementGroup
                {
                    Title = "Parsing Error",
                    SubItems = new List<ImprovementSubItem>
                    {
                        new ImprovementSubItem { Type = "Error", Content = $"Failed to parse AI response: {ex.Message}" }
                    }
                });
            }

            return improvements;
        }

        /// <summary>
        /// Numbered items win, and bullet items are read only when no numbered item is found. Both
        /// go through ParseSingleSuggestion, so an item's first line becomes the description and
        /// its later lines supply metadata.
        /// </summary>
        public ObservableCollection<Suggestion> ParseSuggestions(string aiResponse)
        {
            var suggestions = new ObservableCollection<Suggestion>();

            try
            {
                // Parse numbered suggestions
                var suggestionPattern = @"(?:^|\n)\s*(\d+)\.?\s+(.+?)(?=\n\s*\d+\.|\n\s*$|\z)";
                // Multiline lets '^' match after every newline and Singleline lets '.' cross
                // lines, so one item's body can span several lines.
                var matches = Regex.Matches(aiResponse, suggestionPattern, RegexOptions.Multiline | RegexOptions.Singleline);

                foreach (Match match in matches)
                {
                    var number = match.Groups[1].Value;
                    var content = match.Groups[2].Value.Trim();

                    var suggestion = ParseSingleSuggestion(number, content);
                    if (suggestion != null)
                        suggestions.Add(suggestion);
                }

                // If no structured suggestions found, try bullet points
                if (suggestions.Count == 0)
                {
                    // Bullets start with '-', '*' or '•' and end at the next bullet line, a blank
                    // line or the end; since they carry no numbers, they are numbered 1, 2, 3 in
                    // the order found.
                    var bulletPattern = @"(?:^|\n)\s*[-*•]\s+(.+?)(?=\n\s*[-*•]|\n\s*$|\z)";
                    var bulletMatches = Regex.Matches(aiResponse, bulletPattern, RegexOptions.Multiline | RegexOptions.Singleline);

                    int counter = 1;
                    foreach (Match match in bulletMatches)
                    {
                        var content = match.Groups[1].Value.Trim();
                        var suggestion = ParseSingleSuggestion(counter.ToString(), content);
                        if (suggestion != null)
                        {
                            suggestions.Add(suggestion);
                            counter++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Suggestions parsed before the exception stay in the collection; this entry,
                // numbered "Error", is appended after them.
                suggestions.Add(new Suggestion
                {
                    Number = "Error",
                    Description = $"Failed to parse suggestions: {ex.Message}",
                    Priority = "Unknown",
                    Effort = "Unknown"
                });
            }

            return suggestions;
        }

        /// <summary>
        /// A section starts at one to three '#' signs and a number and runs to the next such
        /// numbered header or the end. The captured text includes the header's title line. Example:
        /// "## 2. Use sets\nChange: replace loop" gives number "2" and content "Use sets\nChange:
        /// replace loop".
        /// </summary>
        private List<ImprovementGroup> TryParseNumberedSections(string response)
        {
            var sections = new List<ImprovementGroup>();

            // Pattern to match numbered sections with optional subsections
            var sectionPattern = @"#{1,3}\s*(\d+)\.?\s*(.+?)(?=#{1,3}\s*\d+\.|\z)";
            var matches = Regex.Matches(response, sectionPattern, RegexOptions.Multiline | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                var number = match.Groups[1].Value;
                var content = match.Groups[2].Value.Trim();

                var section = ParseSectionContent(number, content);
                if (section != null)
                    sections.Add(section);
            }

            return sections;
        }

        /// <summary>
        /// The first entry of the split is the title. Each later line either opens a sub-item when
        /// it starts with a known label or is added to the open one, and a sub-item is kept only if
        /// it has at least one content line. Lines before any label form a "Description" sub-item.
        /// Returns null only when the content has no lines.
        /// </summary>
        private ImprovementGroup ParseSectionContent(string number, string content)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines and keeps lines of only
            // spaces; the Trim and IsNullOrEmpty check below handle both.
            var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return null;

            var group = new ImprovementGroup
            {
                Number = number,
                Title = lines[0].Trim(),
                SubItems = new List<ImprovementSubItem>()
            };

            // These two hold the open sub-item; they are flushed when the next label line appears
            // and once more after the loop.
            string currentSubType = "";
            var currentSubContent = new List<string>();

            // Parse subsections (Change:, Why beneficial:, Effort:, Sample code:)
            foreach (var line in lines.Skip(1))
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine)) continue;

                // Check for subsection headers
                if (IsSubSectionHeader(trimmedLine))
                {
                    // Save previous subsection
                    if (!string.IsNullOrEmpty(currentSubType) && currentSubContent.Any())
                    {
                        group.SubItems.Add(new ImprovementSubItem
                        {
                            Type = currentSubType,
                            Content = string.Join("\n", currentSubContent).Trim()
                        });
                    }

                    // Start new subsection. A value on the header line itself, as in "Effort: Low",
                    // is its first content line.
                    var colon = trimmedLine.IndexOf(':');
                    // IsSubSectionHeader has matched a label ending in ':', so IndexOf finds that
                    // colon and colon + 1 spans the label. Example: "Why beneficial: fewer reads"
                    // gives type "Why Beneficial" and first content line "fewer reads".
                    currentSubType = CleanSubSectionHeader(trimmedLine.Substring(0, colon + 1));
                    // Each header closes the previous block. A header with no content after it
                    // adds no sub-item.
                    currentSubContent.Clear();
                    if (colon + 1 < trimmedLine.Length)
                        currentSubContent.Add(trimmedLine.Substring(colon + 1).Trim());
                }
                else
                {
                    // Add to current subsection content
                    if (string.IsNullOrEmpty(currentSubType))
                        currentSubType = "Description";
                    // Content is kept one entry per line and joined with '\n' when the sub-item is
                    // flushed.
                    currentSubContent.Add(trimmedLine);
                }
            }

            // Save final subsection
            if (!string.IsNullOrEmpty(currentSubType) && currentSubContent.Any())
            {
                // The last open sub-item has no following label to close it, so it is stored here.
                group.SubItems.Add(new ImprovementSubItem
                {
                    Type = currentSubType,
                    Content = string.Join("\n", currentSubContent).Trim()
                });
            }

            return group;
        }

        /// <summary>
        /// A case-insensitive prefix test: "EFFORT:low" counts, but the label must open the trimmed
        /// line with the colon right after the word, so "Effort - Low" is ordinary content.
        /// </summary>
        private bool IsSubSectionHeader(string line)
        {
            var subHeaders = new[] { "change:", "why beneficial:", "effort:", "sample code:", "rationale:", "description:", "priority:", "benefits:", "implementation:", "example:", "code snippet:", "before:", "after:", "impact:", "risk:", "difficulty:" };
            return subHeaders.Any(h => line.ToLowerInvariant().StartsWith(h));
        }

        /// <summary>
        /// Lowercasing before ToTitleCase matters because ToTitleCase leaves all-capital words
        /// unchanged; with it "RISK" becomes "Risk". "code snippet" and "sample code" both map to
        /// "Sample Code", so the two labels share one type. Title casing follows the current
        /// culture.
        /// </summary>
        private string CleanSubSectionHeader(string header)
        {
            var cleaned = header.TrimEnd(':').Trim();
            return cleaned switch
            {
                _ when cleaned.Equals("why beneficial", StringComparison.OrdinalIgnoreCase) => "Why Beneficial",
                _ when cleaned.Equals("sample code", StringComparison.OrdinalIgnoreCase) => "Sample Code",
                _ when cleaned.Equals("code snippet", StringComparison.OrdinalIgnoreCase) => "Sample Code",
                _ => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cleaned.ToLower())
            };
        }

        /// <summary>
        /// The group holds the entire unaltered response as one "Content" sub-item, so
        /// ParseImprovements returns at least one group for any text that reaches it.
        /// </summary>
        private ImprovementGroup ParseAsFallback(string response)
        {
            // If no structured parsing works, create a single group with the full response
            return new ImprovementGroup
            {
                Title = "AI Response",
                Number = "1",
                SubItems = new List<ImprovementSubItem>
                {
                    new ImprovementSubItem
                    {
                        Type = "Content",
                        Content = response
                    }
                }
            };
        }

        /// <summary>
        /// A section starts at '##' or '###' and runs lazily to the next '###' or the end; a '##'
        /// header does not end it. A '####' heading does, since it contains '###', and starts a new
        /// section whose header keeps one leading '#'. Only sections with an action keyword in
        /// their header and at least one sub-item are kept, numbered 1, 2, 3 by that count.
        /// </summary>
        private List<ImprovementGroup> TryParseComplexStructure(string response)
        {
            var improvements = new List<ImprovementGroup>();

            // Logic to match "### 1. Title" or "### Title" with potential markdown
            // Pattern matches header followed by content until next header or end of string
            var sectionPattern = @"###?\s*(.+?)(?=###|\z)";
            var matches = Regex.Matches(response, sectionPattern, RegexOptions.Multiline | RegexOptions.Singleline);

            // Sections are numbered by our own counter
            int sectionNumber = 1;

            foreach (Match match in matches)
            {
                // Only the first line decides whether the section is kept, and it becomes the
                // title as written, including markdown such as '**'.
                var fullHeader = match.Groups[1].Value.Split('\n')[0].Trim();
                var content = match.Groups[1].Value.Trim(); // We pass the whole text even if header line logic is mixed

                // Check if this section is actually an improvement area
                if (IsActionableSection(fullHeader))
                {
                    var section = ParseComplexSectionContent(sectionNumber.ToString(), fullHeader, content);
                    
                    // Skipped sections do not use up a number, so kept sections are numbered
                    // without gaps.
                    if (section != null && section.SubItems.Any())
                    {
                        improvements.Add(section);
                        sectionNumber++;
                    }
                }
            }

            return improvements;
        }

        /// <summary>
        /// Substring test on the lowercased title: "Areas for Improvement" and "Performance Tuning"
        /// pass, "Overview" and "Strengths" do not. Any title merely containing a keyword also
        /// passes, e.g. "Exchange Rates" through "change".
        /// </summary>
        private bool IsActionableSection(string title)
        {
            var keywords = new[] {
                "improvement", "area", "fix", "refactor", "enhance", "optimize",
                "security", "performance", "maintainability", "quality", "best practices",
                "recommendation", "suggestion", "change"
            };

            var lowerTitle = title.ToLowerInvariant();
            return keywords.Any(keyword => lowerTitle.Contains(keyword));
        }

        /// <summary>
        /// Three layouts are tried in turn, and only the first that matches anywhere in the content
        /// is used: bold-labelled bullets, numbered bold titles, then plain lines.
        /// </summary>
        private ImprovementGroup ParseComplexSectionContent(string number, string title, string content)
        {
            var group = new ImprovementGroup
            {
                Number = number,
                Title = title,
                SubItems = new List<ImprovementSubItem>()
            };

            // Pattern 1: Bullet points with bold labels (– **Issue:** description)
            var boldLabelPattern = @"(?:^|\n)\s*[-*•]\s*\*\*([^*]+)\*\*:\s*(.+?)(?=\n\s*[-*•]\s*\*\*|\n\s*\*[^*]|\n\s*####|\z)";
            var boldMatches = Regex.Matches(content, boldLabelPattern, RegexOptions.Multiline | RegexOptions.Singleline);

            if (boldMatches.Count > 0)
            {
                // Parse as bold label improvements
                foreach (Match boldMatch in boldMatches)
                {
                    var label = boldMatch.Groups[1].Value.Trim();
                    var description = boldMatch.Groups[2].Value.Trim();

                    group.SubItems.Add(new ImprovementSubItem
                    {
                        Type = label,
                        Content = description
                    });
                }
            }
            else
            {
                // Pattern 2: Numbered items with bold titles (1. **Title** description)
                var numberedPattern = @"(?:^|\n)\s*(\d+)\.\s*\*\*([^*]+)\*\*(.+?)(?=\n\s*\d+\.\s*\*\*|\n\s*###|\z)";
                var numberedMatches = Regex.Matches(content, numberedPattern, RegexOptions.Multiline | RegexOptions.Singleline);

                if (numberedMatches.Count > 0)
                {
                    foreach (Match numberedMatch in numberedMatches)
                    {
                        var itemTitle = numberedMatch.Groups[2].Value.Trim();
                        var itemContent = numberedMatch.Groups[3].Value.Trim();

                        // Extract severity and fix from item content
                        var severityMatch = Regex.Match(itemContent, @"Severity:\s*([^.]+)");
                        var fixMatch = Regex.Match(itemContent, @"Fix\*?:\s*(.+?)(?=\n|$)", RegexOptions.Singleline);

                        // The whole body, including any Severity and Fix text, stays in this
                        // sub-item; the extracted values follow as extra entries, so they appear
                        // twice.
                        group.SubItems.Add(new ImprovementSubItem
                        {
                            Type = itemTitle,
                            Content = itemContent
                        });

                        // Add severity and fix as separate subitems if found
                        if (severityMatch.Success)
                        {
                            group.SubItems.Add(new ImprovementSubItem
                            {
                                Type = "Severity",
                                Content = severityMatch.Groups[1].Value.Trim()
                            });
                        }

                        if (fixMatch.Success)
                        {
                            group.SubItems.Add(new ImprovementSubItem
                            {
                                Type = "Fix",
                                Content = fixMatch.Groups[1].Value.Trim()
                            });
                        }
                    }
                }
                else
                {
                    // Pattern 3: Simple paragraph content
                    var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length > 1)
                    {
                        group.SubItems.Add(new ImprovementSubItem
                        {
                            Type = "Description",
                            Content = string.Join("\n", lines.Skip(1)).Trim()
                        });
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Priority and Effort default to "Medium". Each line after the first is checked, in order,
        /// for "priority:", "effort:", "rationale:" or "why:", then for any line holding both
        /// "code" and a colon. Values come from the lowercased line, so "Priority: High" stores
        /// "high", and a repeated label overwrites the earlier value.
        /// </summary>
        private Suggestion ParseSingleSuggestion(string number, string content)
        {
            var suggestion = new Suggestion
            {
                Number = number,
                Description = content,
                Priority = "Medium",
                Effort = "Medium"
            };

            // Look for explicit metadata
            var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Empty content gives no lines, leaving Description as the content passed in.
            if (lines.Length > 0)
            {
                suggestion.Description = lines[0].Trim();

                foreach (var line in lines.Skip(1))
                {
                    // Tests run on the lowercased copy, but the code branch passes the original
                    // line, so example code keeps its case.
                    var trimmedLine = line.Trim().ToLowerInvariant();

                    if (trimmedLine.StartsWith("priority:"))
                    {
                        // 9, 7, 10 and 4 are the lengths of "priority:", "effort:", "rationale:"
                        // and "why:", so Substring drops exactly the label.
                        suggestion.Priority = trimmedLine.Substring(9).Trim();
                    }
                    else if (trimmedLine.StartsWith("effort:"))
                    {
                        suggestion.Effort = trimmedLine.Substring(7).Trim();
                    }
                    else if (trimmedLine.StartsWith("rationale:") || trimmedLine.StartsWith("why:"))
                    {
                        var prefixLength = trimmedLine.StartsWith("rationale:") ? 10 : 4;
                        suggestion.Rationale = trimmedLine.Substring(prefixLength).Trim();
                    }
                    else if (trimmedLine.Contains("code") && trimmedLine.Contains(":"))
                    {
                        // Take the code example that follows the label
                        suggestion.ExampleCode = ExtractCodeFromLine(line);
                    }
                }
            }

            return suggestion;
        }

        /// <summary>
        /// Returns the trimmed text after the first colon: "Code: a:b" gives "a:b" and "Example
        /// code:" gives an empty string. A line without a colon comes back whole, trimmed.
        /// </summary>
        private string ExtractCodeFromLine(string line)
        {
            // Take the text after the first colon
            var colonIndex = line.IndexOf(':');
            if (colonIndex >= 0)
            {
                return line.Substring(colonIndex + 1).Trim();
            }
            return line.Trim();
        }

        /// <summary>
        /// The Strengths and Areas for Improvement blocks are looked for independently; the first
        /// gives one Strengths group, the second one group per numbered subsection. Only when
        /// neither yields a group is the text handed to TryParseComplexStructure, whose result,
        /// possibly empty, is returned as is.
        /// </summary>
        public List<ImprovementGroup> ParseBestPracticesResponse(string aiResponse)
        {
            var improvements = new List<ImprovementGroup>();

            try
            {
                // Parse Strengths section
                var strengthsPattern = @"###?\s*Strengths\s*\n(.*?)(?=###|$)";
                var strengthsMatch = Regex.Match(aiResponse, strengthsPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (strengthsMatch.Success)
                {
                    var strengthGroup = new ImprovementGroup
                    {
                        Number = "?",
                        Title = "Strengths",
                        ChangeDescription = "Current best practices being followed",
                        SubItems = ParseBulletPoints(strengthsMatch.Groups[1].Value, "Strength")
                    };
                    improvements.Add(strengthGroup);
                }

                // Parse Areas for Improvement section
                var improvementsPattern = @"###?\s*Areas for Improvement\s*\n(.*?)(?=\n###(?!#)|$)";
                var improvementsMatch = Regex.Match(aiResponse, improvementsPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (improvementsMatch.Success)
                {
                    var improvementContent = improvementsMatch.Groups[1].Value;

                    // Parse numbered sections within Areas for Improvement
                    var numberedSectionPattern = @"####?\s*(\d+)\.\s*\*\*([^*]+)\*\*(.*?)(?=####?\s*\d+\.|\z)";
                    var sectionMatches = Regex.Matches(improvementContent, numberedSectionPattern, RegexOptions.Singleline);

                    foreach (Match sectionMatch in sectionMatches)
                    {
                        var number = sectionMatch.Groups[1].Value;
                        var title = sectionMatch.Groups[2].Value.Trim();
                        var content = sectionMatch.Groups[3].Value.Trim();

                        var improvementGroup = new ImprovementGroup
                        {
                            Number = number,
                            Title = title,
                            ChangeDescription = "Improvements needed in " + title.ToLower(),
                            SubItems = ParseImprovementCategory(content)
                        };

                        improvements.Add(improvementGroup);
                    }
                }

                // If no structured sections found, fall back to complex parsing
                if (!improvements.Any())
                {
                    return TryParseComplexStructure(aiResponse);
                }
            }
            catch (Exception ex)
            {
                improvements.Add(new ImprovementGroup
                {
                    Title = "Parsing Error",
                    Number = "?",
                    SubItems = new List<ImprovementSubItem>
                    {
                        new ImprovementSubItem
                        {
                            Type = "Error",
                            Content = ex.Message
                        }
                    }
                });
            }

            return improvements;
        }

        /// <summary>
        /// The title stops at the first '*' or ':' and the closing marks are optional, so
        /// "**Title:**", "**Title**:" and "**Title**" all work. Each item runs to the next line
        /// starting with '-', '*' or '•', so a "*Severity" line also ends it. Example: "-
        /// **Transaction Awareness**: Checks state" gives Type "Transaction Awareness" and Content
        /// "Checks state".
        /// </summary>
        private List<ImprovementSubItem> ParseBulletPoints(string content, string itemType)
        {
            var subItems = new List<ImprovementSubItem>();

            // Parse bullet points with bold headings: - **Title:** Content
            var bulletPattern = @"(?:^|\n)\s*[-*•]\s*\*\*([^*:]+)(?::?\*\*:?)?\s*(.+?)(?=\n\s*[-*•]|\z)";
            var matches = Regex.Matches(content, bulletPattern, RegexOptions.Multiline | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                var title = match.Groups[1].Value.Trim();
                var description = match.Groups[2].Value.Trim();

                subItems.Add(new ImprovementSubItem
                {
                    Type = title,
                    Content = description,
                    Category = itemType
                });
            }

            // If no structured bullets, split into sentences
            if (!subItems.Any())
            {
                var sentences = content.Split(new[] { ". ", ".\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < sentences.Length && i < 5; i++) // Limit to 5 items
                {
                    if (!string.IsNullOrWhiteSpace(sentences[i]))
                    {
                        subItems.Add(new ImprovementSubItem
                        {
                            Type = $"{itemType} {i + 1}",
                            Content = sentences[i].Trim() + ".",
                            Category = itemType
                        });
                    }
                }
            }

            return subItems;
        }

        /// <summary>
        /// A bullet is read only when a "*Severity ...*" marker follows its bold title; the
        /// description is the text between them, and an optional "*Fix*: ..." right after supplies
        /// the fix. Each match adds an Issue entry, then Severity and Fix entries when present,
        /// tagged Problem, Assessment and Solution.
        /// </summary>
        private List<ImprovementSubItem> ParseImprovementCategory(string categoryContent)
        {
            var subItems = new List<ImprovementSubItem>();

            // Parse improvements with severity and fixes
            var improvementPattern = @"(?:^|\n)\s*[-*•]\s*\*\*([^*:]+)(?::?\*\*:?)?\s*(.*?)(?:\*Severity[:\s]*([^*]+?)\*)\s*(?:\*Fix\*?[:\s]*([^*\n]+))?";
            var matches = Regex.Matches(categoryContent, improvementPattern, RegexOptions.Multiline | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                var issue = match.Groups[1].Value.Trim();
                var description = match.Groups[2].Value.Trim();
                var severity = match.Groups[3].Success ? match.Groups[3].Value.Trim() : "";
                var fix = match.Groups[4].Success ? match.Groups[4].Value.Trim() : "";

                subItems.Add(new ImprovementSubItem
                {
                    Type = "Issue",
                    Content = $"{issue}: {description}",
                    Category = "Problem"
                });

                if (!string.IsNullOrEmpty(severity))
                {
                    subItems.Add(new ImprovementSubItem
                    {
                        Type = "Severity",
                        Content = severity,
                        Category = "Assessment"
                    });
                }

                if (!string.IsNullOrEmpty(fix))
                {
                    subItems.Add(new ImprovementSubItem
                    {
                        Type = "Fix",
                        Content = fix,
                        Category = "Solution"
                    });
                }
            }

            // Fallback to bullet point parsing
            if (!subItems.Any())
            {
                subItems = ParseBulletPoints(categoryContent, "Improvement");
            }

            return subItems;
        }

        /// <summary>
        /// Traced through the patterns above, the sample yields a Strengths group numbered "?" with
        /// three sub-items, then groups "1" and "2", each with Issue, Severity and Fix entries for
        /// both of its bullets, six sub-items per group.
        /// </summary>
        public List<ImprovementGroup> TestParseWithSample()
        {
            var sampleResponse = @"### Overview
This SQL Server stored procedure appears to be a custom error-handling utility...

### Strengths
- **Purpose and Functionality**: It's a reusable error handler, which is a good practice for centralized logging and error management in enterprise applications.
- **Parameter Flexibility**: The `@RaiseError` flag allows dynamic behavior ('Y' for re-raising, 'N' for querying, 'S' for logging), making it adaptable.
- **Transaction Awareness**: Checks `XACT_STATE()` to handle uncommittable transactions (e.g., rollback if `-1`), which aligns with best practices.

### Areas for Improvement

#### 1. **Code Quality and Maintainability**
   - **Commented-Out Code**: The block of commented-out variable declarations (e.g., `--DECLARE @RC int`) and the ""TODO: Set parameter values here."" comment look like remnants from a code template.  
     *Severity: Minor.*  
     *Fix*: Delete unnecessary comments and code. If this is auto-generated, avoid committing it.
   - **Indentation and Formatting**: The code is reasonably indented, but consistency could be better (e.g., align `declare` statements uniformly).  
     *Severity: Minor.*  
     *Fix*: Reformat for readability (e.g., consistent 4-space indents).

#### 2. **Logic and Functionality**
   - **Transaction Handling in 'S' Mode**: The code checks `XACT_STATE()` and commits if the transaction is committable (`=1`). However, in an error-handling procedure, this is risky.  
     *Severity: Moderate to Major (depending on context).*  
     *Fix*: Typically, rollback on errors unless explicitly designed otherwise. Remove the commit logic or add a comment justifying it.
   - **Parameter Defaults**: For 'S', it sets `@ProcessName = @ErrorProcedure` if null and `@ProcessStep = ISNULL(@ProcessStep, '')`.  
     *Severity: Minor.*  
     *Fix*: Consider using `COALESCE` instead of `ISNULL` for consistency.";

            return ParseBestPracticesResponse(sampleResponse);
        }

        /// <summary>
        /// Walks the text line by line, tracking the open group, the open suggestion, the field
        /// loose lines extend, and whether a code block is open. A suggestion or group is stored
        /// only when the next one starts or the text ends, so both flush points must stay in step.
        /// Blank input returns an empty list; lines before the first group header are ignored.
        /// </summary>
        public List<ImprovementGroup> ParseImprovementsStructured(string aiResponse)
        {
            var groups = new List<ImprovementGroup>();
            if (string.IsNullOrWhiteSpace(aiResponse)) return groups;

            // Lines are trimmed for matching, but raw is kept so code lines keep their
            // indentation.
            var lines = aiResponse.Split(new[] { "\n", "\r\n" }, StringSplitOptions.None);
            ImprovementGroup currentGroup = null;
            Suggestion currentSugg = null;
            string currentField = null;
            bool inCodeBlock = false;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Category header
                if (line.StartsWith("### Category:", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("Category:", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("### Summary", StringComparison.OrdinalIgnoreCase))
                {
                    // Closing the open group first stores its pending suggestion, stamped with the
                    // group's title as Category.
                    if (currentGroup != null)
                    {
                        if (currentSugg != null)
                        {
                            currentSugg.Category = currentGroup.Title;
                            currentGroup.Suggestions.Add(currentSugg);
                        }
                        groups.Add(currentGroup);
                    }
                    if (line.StartsWith("### Summary", StringComparison.OrdinalIgnoreCase))
                    {
                        // Numbers follow group order: a Summary after two categories gets "3".
                        currentGroup = new ImprovementGroup { Title = "Summary", Number = (groups.Count + 1).ToString() };
                    }
                    else
                    {
                        int catIdx = line.IndexOf("Category:", StringComparison.OrdinalIgnoreCase);
                        if (catIdx < 0) continue;
                        int valStart = catIdx + "Category:".Length;
                        // Example: "### Category: Performance" gives "Performance"; the TrimStart
                        // also drops a doubled colon, so "Category:: Security" gives "Security".
                        var title = line.Substring(valStart).Trim().TrimStart(':').Trim();
                        currentGroup = new ImprovementGroup { Title = title, Number = (groups.Count + 1).ToString() };
                    }
                    // Resetting here stops a field or code block of the previous group from
                    // running into the new one.
                    currentSugg = null;
                    inCodeBlock = false;
                    currentField = null;
                    continue;
                }

                if (currentGroup == null) continue;

                if (line.StartsWith("Brief intro:", StringComparison.OrdinalIgnoreCase))
                {
                    // The intro is stored as both Intro and ChangeDescription, and a later "Brief
                    // intro:" line replaces both.
                    currentGroup.Intro = line.Substring("Brief intro:".Length).Trim();
                    currentGroup.ChangeDescription = currentGroup.Intro;
                    continue;
                }

                if (line.StartsWith("Description:", StringComparison.OrdinalIgnoreCase))
                {
                    if (currentSugg != null)
                    {
                        currentSugg.Category = currentGroup.Title;
                        currentGroup.Suggestions.Add(currentSugg);
                    }
                    // The number counts suggestions already stored in this group, so the first
                    // "Description:" in a group gets "1".
                    currentSugg = new Suggestion { Number = (currentGroup.Suggestions.Count + 1).ToString(), Status = "Pending" };
                    inCodeBlock = false;
                    currentField = "Description";
                    // A line that is only the label gives an empty description that later loose
                    // lines can extend.
                    int valStart = line.IndexOf(":", StringComparison.Ordinal) + 1;
                    string value = valStart < line.Length ? line.Substring(valStart).Trim() : "";
                    SetSuggestionProperty(currentSugg, currentField, value);
                    continue;
                }

                // "Estimated Effort:" and "Effort:" both set Effort. A labelled line before any
                // "Description:" creates a suggestion through EnsureSuggestion, and a
                // "Description:" after it starts a separate one.
                if (StartsWithKey(line, "Rationale:", "Priority:", "Estimated Effort:", "Effort:", "Example Code:"))
                {
                    int colon = line.IndexOf(":", StringComparison.Ordinal);
                    if (colon > 0)
                    {
                        // The field name keeps its original casing, e.g. "Example Code";
                        // NormalizeKey and the case-insensitive compare below make casing
                        // irrelevant.
                        currentField = line.Substring(0, colon).Trim();
                        string value = line.Substring(colon + 1).Trim();
                        EnsureSuggestion(currentGroup, ref currentSugg);
                        SetSuggestionProperty(currentSugg, currentField, value);
                        // Only "Example Code:" opens code mode, so the lines after it are kept as
                        // raw code lines instead of being joined with spaces.
                        inCodeBlock = string.Equals(currentField, "Example Code", StringComparison.OrdinalIgnoreCase);
                    }
                    continue;
                }

                // "```sql" opens a code block. A bare "```" closes one that holds code; right after
                // "Example Code:" it is the opening fence. Either way the fence line is skipped.
                if (line.Equals("```sql", StringComparison.OrdinalIgnoreCase) || line.Equals("```", StringComparison.OrdinalIgnoreCase))
                {
                    // Any other fence, such as "```csharp", does not match and is handled as an
                    // ordinary content line.
                    if (line.Equals("```sql", StringComparison.OrdinalIgnoreCase))
                    {
                        inCodeBlock = true;
                        // "```sql" switches the field to Example Code even without a preceding
                        // label; with no open suggestion, the code lines after it are dropped,
                        // since the content branch below needs one.
                        currentField = "Example Code";
                    }
                    else if (inCodeBlock && currentSugg?.ExampleCode?.Length > 0)
                    {
                        inCodeBlock = false;
                    }
                    continue;
                }

                if (currentSugg != null && !string.IsNullOrWhiteSpace(currentField))
                {
                    if (inCodeBlock && string.Equals(currentField, "Example Code", StringComparison.OrdinalIgnoreCase))
                    {
                        // Code lines are kept untrimmed and joined with '\n', with no separator
                        // before the first.
                        currentSugg.ExampleCode += (currentSugg.ExampleCode?.Length > 0 ? "\n" : "") + raw;
                    }
                    else
                    {
                        // Wrapped prose becomes one line, joined by single spaces. After a code
                        // block closes the field is still Example Code, so further loose lines
                        // join ExampleCode this way until another label appears.
                        AppendToSuggestionProperty(currentSugg, currentField, " " + line);
                    }
                }
            }
            // The last group and its pending suggestion have no following header, so they are
            // stored here.
            if (currentGroup != null)
            {
                if (currentSugg != null)
                {
                    currentSugg.Category = currentGroup.Title;
                    currentGroup.Suggestions.Add(currentSugg);
                }
                groups.Add(currentGroup);
            }

            return groups;
        }

        private static bool StartsWithKey(string line, params string[] keys)
        {
            return keys.Any(k => line.StartsWith(k, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The suggestion is passed by reference so a newly created one replaces the caller's null
        /// variable; it is numbered as the next one but not added to the group here.
        /// </summary>
        private void EnsureSuggestion(ImprovementGroup group, ref Suggestion current)
        {
            if (current == null)
            {
                current = new Suggestion { Number = (group.Suggestions.Count + 1).ToString(), Status = "Pending" };
            }
        }

        /// <summary>
        /// Keys are normalized, so "Estimated Effort:" and "effort" reach the same case; unknown
        /// keys and a null suggestion change nothing.
        /// </summary>
        private void SetSuggestionProperty(Suggestion sug, string key, string value)
        {
            if (sug == null) return;
            switch (NormalizeKey(key))
            {
                case "description": sug.Description = value; break;
                case "rationale": sug.Rationale = value; break;
                case "priority": sug.Priority = value; break;
                case "estimated effort": case "effort": sug.Effort = value; break;
                case "example code": sug.ExampleCode = value; break;
            }
        }

        /// <summary>
        /// Appending to a null property with += yields just the appended text, so a field first
        /// filled by a continuation line starts with the leading space passed in.
        /// </summary>
        private void AppendToSuggestionProperty(Suggestion sug, string key, string append)
        {
            if (sug == null) return;
            switch (NormalizeKey(key))
            {
                case "description": sug.Description += append; break;
                case "rationale": sug.Rationale += append; break;
                case "priority": sug.Priority += append; break;
                case "estimated effort": case "effort": sug.Effort += append; break;
                case "example code": sug.ExampleCode += append; break;
            }
        }

        /// <summary>
        /// Example: " Example Code: " becomes "example code"; null becomes an empty string, which
        /// matches no case.
        /// </summary>
        private string NormalizeKey(string key)
        {
            return (key ?? "").Trim().TrimEnd(':').ToLowerInvariant();
        }
    }
}
