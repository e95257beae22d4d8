/*
 * Groups one numbered improvement with its title, introduction and change description, and holds
 * the sub-items and suggestions listed under it.
 */
namespace SODA_PLUS_AI_REVIEW.Models
{
    public class ImprovementGroup
    {
        public string Number { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Intro { get; set; } = string.Empty;
        public string ChangeDescription { get; set; } = string.Empty;
        public List<ImprovementSubItem> SubItems { get; set; } = new();
        public List<Suggestion> Suggestions { get; set; } = new();
    }
}
