/*
 * Produces AI analysis prompt text for a prompt type. GetPrompt looks for a configured template
 * under Prompts:{type} and falls back to built-in defaults, and BuildPrompt fills that template
 * with the SQL code and optional context values. The listing and support checks consider only
 * configured templates, so they can report a type as unavailable even though GetPrompt still
 * returns a default for it.
 */
using Microsoft.Extensions.Configuration;

namespace SODA_PLUS_AI_REVIEW.Services
{
    /// <summary>
    /// Prompt service implementation for managing AI analysis prompts
    /// </summary>
    public class AIPromptService : IAIPromptService
    {
        private readonly IConfiguration _configuration;

        public AIPromptService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetPrompt(Models.AIPromptType promptType, string objectType)
        {
            // For example, AIPromptType.SecurityAnalysis reads the key Prompts:SecurityAnalysis,
            // so the enum name must match the configuration key exactly.
            var promptKey = $"Prompts:{promptType}";
            var configuredPrompt = _configuration[promptKey];
            
            // An empty configured value counts as absent and falls through to the default.
            if (!string.IsNullOrEmpty(configuredPrompt))
            {
                return configuredPrompt;
            }
            
            return GetDefaultPrompt(promptType, objectType);
        }

        public string BuildPrompt(Models.AIPromptType promptType, string objectType, string code, Dictionary<string, object>? context = null)
        {
            var basePrompt = GetPrompt(promptType, objectType);
            // Every occurrence of {sqlCode} is replaced; a template without it yields a prompt
            // that omits the code.
            var result = basePrompt.Replace("{sqlCode}", code);

            // Replace additional context variables if provided
            if (context != null)
            {
                // Context is applied after the code is inserted, so {key} text inside the code
                // that matches a context key is replaced too. With context tableName = Orders,
                // each {tableName} becomes Orders; a null value becomes an empty string.
                foreach (var kvp in context)
                {
                    var placeholder = "{" + kvp.Key + "}";
                    result = result.Replace(placeholder, kvp.Value?.ToString() ?? "");
                }

                // Handle specific placeholders for each deeper analysis type
                if (promptType == Models.AIPromptType.DeeperImprovements3 && context.ContainsKey("specificImprovement"))
                {
                    // These two types use bracketed instruction text rather than a brace
                    // placeholder, so the context value replaces that literal text, with a generic
                    // phrase when the value is null.
                    result = result.Replace("[reference a specific improvement, e.g., 'parameterize the executable path']", 
                        context["specificImprovement"]?.ToString() ?? "specific improvement");
                }
                else if (promptType == Models.AIPromptType.DeeperImprovements4 && context.ContainsKey("revisedCode"))
                {
                    result = result.Replace("[paste your revised code based on prior suggestions]", 
                        context["revisedCode"]?.ToString() ?? "revised code");
                }
            }

            return result;
        }

        public IEnumerable<Models.AIPromptType> GetAvailablePromptTypes()
        {
            var availableTypes = new List<Models.AIPromptType>();
            
            foreach (Models.AIPromptType promptType in Enum.GetValues<Models.AIPromptType>())
            {
                var promptKey = $"Prompts:{promptType}";
                // Types served only by GetDefaultPrompt are left out of this list.
                if (!string.IsNullOrEmpty(_configuration[promptKey]))
                {
                    availableTypes.Add(promptType);
                }
            }
            
            return availableTypes;
        }

        public bool IsPromptSupported(Models.AIPromptType promptType, string objectType)
        {
            var promptKey = $"Prompts:{promptType}";
            // Support depends only on a non-empty configured template; objectType plays no part.
            return !string.IsNullOrEmpty(_configuration[promptKey]);
        }

        private string GetDefaultPrompt(Models.AIPromptType promptType, string objectType)
        {
            // Six types have their own default wording and any other type gets a generic request;
            // every default ends with {sqlCode} so BuildPrompt can insert the code.
            return promptType switch
            {
                Models.AIPromptType.SecurityAnalysis => 
                    @"Analyze this SQL object for security vulnerabilities and provide specific recommendations.

{sqlCode}",

                Models.AIPromptType.PerformanceAnalysis => 
                    @"Analyze the performance characteristics of this SQL object and suggest optimizations.

{sqlCode}",

                Models.AIPromptType.BestPractices => 
                    @"Evaluate this SQL object against industry best practices and coding standards.

{sqlCode}",

                Models.AIPromptType.Refactoring => 
                    @"Suggest refactoring opportunities to improve maintainability and readability.

{sqlCode}",

                Models.AIPromptType.Documentation => 
                    @"Review the documentation and suggest improvements for clarity.

{sqlCode}",

                Models.AIPromptType.Testing => 
                    @"Recommend testing strategies and approaches for this SQL object.

{sqlCode}",

                _ => "Analyze this SQL object.\n\n{sqlCode}"
            };
        }
    }
}
