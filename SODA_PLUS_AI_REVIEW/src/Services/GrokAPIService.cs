/*
 * Sends one user prompt to a chat-completion endpoint through an injected HttpClient. The caller
 * supplies the key and endpoint, while model, temperature and token limit are read from
 * configuration on each call. The reply is read from choices[0].message.content as in ApiService,
 * but an unexpected response shape returns a fixed text instead of throwing. Errors from the HTTP
 * call, a non-success status or invalid JSON propagate to the caller.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public class GrokAPIService : IGrokAPIService
    {
        private readonly HttpClient _httpClient;
        private readonly IAIConfigurationService _configService;

        public GrokAPIService(HttpClient httpClient, IAIConfigurationService configService)
        {
            _httpClient = httpClient;
            _configService = configService;
        }

        public async Task<string> SendMessageAsync(string prompt, string apiKey, string endpoint)
        {
            try
            {
                // Configuration getters are read per request, so a change to configuration applies
                // to the next call.
                var request = new
                {
                    model = _configService.GetModel(),
                    messages = new[]
                    {
                        new { role = "user", content = prompt }
                    },
                    temperature = _configService.GetTemperature(),
                    max_tokens = _configService.GetMaxTokens(),
                    stream = false
                };

                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                    WriteIndented = true
                };

                // WriteIndented only adds whitespace to the body; the request content is otherwise
                // unchanged.
                var json = JsonSerializer.Serialize(request, jsonOptions);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // Set authorization header
                _httpClient.DefaultRequestHeaders.Clear();
                // Clearing removes every default header on the injected client, including any its
                // creator set, and the new values stay on that client for later requests.
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "SODA_PLUS_AI_REVIEW/1.0");

                var response = await _httpClient.PostAsync(endpoint, content);
                
                var responseContent = await response.Content.ReadAsStringAsync();
                
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Grok API Error [{response.StatusCode}]: {responseContent}");
                }

                // Parse the response
                using var document = JsonDocument.Parse(responseContent);
                var root = document.RootElement;
                
                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                {
                    var firstChoice = choices[0];
                    if (firstChoice.TryGetProperty("message", out var message) && 
                        message.TryGetProperty("content", out var contentElement))
                    {
                        return contentElement.GetString() ?? "No content";
                    }
                }
                
                // This 32-character text passes ValidateResponse, so SendPromptAsync treats it as
                // a successful reply and stores it in the session.
                return "Could not parse response content";
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Mirrors the choices, then message, then content shape that SendMessageAsync reads with
    /// JsonDocument, using the same JSON property names.
    /// </summary>
    public class GrokResponse
    {
        [JsonPropertyName("choices")]
        public GrokChoice[] Choices { get; set; }
    }

    public class GrokChoice
    {
        [JsonPropertyName("message")]
        public GrokMessage Message { get; set; }
    }

    public class GrokMessage
    {
        [JsonPropertyName("content")]
        public string Content { get; set; }
    }
}
