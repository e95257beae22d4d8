using System.Text.RegularExpressions;

namespace SODA_PLUS_AI_REVIEW.Models
{
    public static class AIPromptTypeExtensions
    {
        /// <summary>
        /// The words of the member's name, as the combo box shows them: "DeeperImprovements1"
        /// gives "Deeper Improvements 1".
        /// </summary>
        public static string GetDisplayName(this AIPromptType promptType)
        {
            return Regex.Replace(promptType.ToString(), "(?<=[a-z])(?=[A-Z0-9])", " ");
        }
    }
}
