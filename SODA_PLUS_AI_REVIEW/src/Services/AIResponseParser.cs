/*
 * Turns raw reply text into an AIResponse. ParseResponse sets IsSuccess from ValidateResponse,
 * then always fills Metadata with bullet-line insights, numbered-line action items and a word
 * count, whether or not validation passed. Both regexes are built once per parser instance and
 * shared by the two extract methods. Those methods are lazy iterators, so ParseResponse
 * materializes them with ToList. FormatForDisplay is separate from parsing and only wraps text for
 * display.
 */
using System.Text.RegularExpressions;
using SODA_PLUS_AI_REVIEW.Models;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public class AIResponseParser : IAIResponseParser
    {
        /// <summary>
        /// Matches a line that starts with optional whitespace and a '-', '•' or '*' marker; group
        /// 1 is the rest of that line. "- Add index\r\n* Drop temp" yields "Add index" and "Drop
        /// temp", because Trim removes the captured trailing \r.
        /// </summary>
        private readonly Regex _insightPattern = new Regex(@"(?:^|\n)\s*[-•*]\s*(.+?)(?=\n|$)", RegexOptions.Multiline);
        /// <summary>
        /// Matches numbered lines instead: "1. Add index\n2. Drop temp" gives "Add index" and "Drop
        /// temp". Bullet lines match only the insight pattern, and numbered lines only this one.
        /// </summary>
        private readonly Regex _actionPattern = new Regex(@"(?:^|\n)\s*\d+\.\s*(.+?)(?=\n|$)", RegexOptions.Multiline);

        public AIResponse ParseResponse(string rawContent, AIPromptType promptType)
        {
            var response = new AIResponse
            {
                Content = rawContent,
                PromptType = promptType,
                IsSuccess = ValidateResponse(rawContent),
                Timestamp = DateTime.Now
            };

            if (!response.IsSuccess)
            {
                response.ErrorMessage = "Response content appears to be incomplete or invalid";
            }

            // Extract metadata
            response.Metadata["Insights"] = ExtractInsights(rawContent).ToList();
            response.Metadata["ActionItems"] = ExtractActionItems(rawContent).ToList();
            // Splits on the space character only, so "a b\nc" counts as 2 words.
            response.Metadata["WordCount"] = rawContent.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

            return response;
        }

        public IEnumerable<string> ExtractInsights(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                yield break;

            var matches = _insightPattern.Matches(content);
            foreach (Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    var insight = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(insight))
                        yield return insight;
                }
            }
        }

        public IEnumerable<string> ExtractActionItems(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                yield break;

            var matches = _actionPattern.Matches(content);
            foreach (Match match in matches)
            {
                if (match.Groups.Count > 1)
                {
                    var action = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(action))
                        yield return action;
                }
            }
        }

        public string FormatForDisplay(string content, AIPromptType promptType)
        {
            if (string.IsNullOrWhiteSpace(content))
                return "No content available.";

            // Content is trimmed before wrapping, giving "=== name ===\n<text>\n\n--- Analysis
            // completed at <local time> ---". Null or whitespace-only input returns the fixed
            // message with no header.
            var formatted = content.Trim();

            // Add header based on prompt type
            var header = $"=== {promptType.GetDisplayName()} ===\n";
            formatted = header + formatted;

            // Add footer with timestamp
            var footer = $"\n\n--- Analysis completed at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ---";
            formatted += footer;

            return formatted;
        }

        public bool ValidateResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return false;

            // Minimum length check
            if (content.Length < 10)
                return false;

            // Reaching here means at least 10 characters, at least one of them non-whitespace.
            // Padding counts toward the length, so "   abc    " passes and "OK thanks" (9
            // characters) fails.
            return true;
        }
    }
}
