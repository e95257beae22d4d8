/*
 * One piece of text under an improvement group, with its type and category.
 */
namespace SODA_PLUS_AI_REVIEW.Models
{
    public class ImprovementSubItem
    {
        public string Type { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
    }
}
