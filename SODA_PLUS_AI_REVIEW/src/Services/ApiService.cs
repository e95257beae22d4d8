/*
 * Sends one chat-completion request and returns the reply text. It serializes an anonymous request
 * with snake_case names and a fixed model, temperature and token limit, posts it with a bearer
 * key, then reads choices[0].message.content. A non-success status throws an HttpRequestException
 * carrying the status and the response body. Each call creates and disposes its own HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public static class ApiService
    {
        public static async Task<string> SendMessageAsync(string apiKey, string endpoint, List<(string role, string content)> messages)
        {
            using var httpClient = new HttpClient();

            var request = new
            {
                model = "grok-code-fast-1",
                messages = messages.Select(m => new { role = m.role, content = m.content }).ToArray(),
                temperature = 0.7,
                max_tokens = 4000,
                stream = false
            };

            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };

            // The property names are already lowercase snake_case, so the naming policy leaves
            // max_tokens and the others unchanged.
            var json = System.Text.Json.JsonSerializer.Serialize(request, jsonOptions);

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The client is local to this call, so these default headers apply only to this one
            // request.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
            httpClient.DefaultRequestHeaders.Add("User-Agent", "SODA_PLUS_AI_REVIEW/1.0");

            var response = await httpClient.PostAsync(endpoint, content);

            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"API Error [{response.StatusCode}]: {responseContent}");
            }

            // A success status with a body that is not JSON throws a JsonException here, before
            // the shape check.
            using var document = JsonDocument.Parse(responseContent);
            var root = document.RootElement;

            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var firstChoice = choices[0];
                if (firstChoice.TryGetProperty("message", out var message) &&
                    message.TryGetProperty("content", out var contentElement))
                {
                    // A JSON null content becomes "No content", which passes ValidateResponse at
                    // 10 characters.
                    return contentElement.GetString() ?? "No content";
                }
            }

            // Any other response shape throws, which AnalyzeObjectAsync reports as a failure.
            throw new Exception("Could not parse AI response");
        }
    }
}
