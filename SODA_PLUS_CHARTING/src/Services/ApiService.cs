/*
 * Posts a chat-completion request as JSON with a bearer token and returns the text of the first
 * choice's message. The role/content tuples become objects with lowercase property names, and the
 * reply is read into the private nested classes below. Every failure is rethrown as a general
 * Exception that keeps the original as its inner exception.
 */
namespace SODA_PLUS_CHARTING.Services;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;

public static class ApiService
{
    public static async Task<string> SendMessageAsync(string apiKey, string? endpoint, List<(string role, string content)> messages, string model, double temperature, int timeoutSeconds = 600)
    {
        try
        {
            // Only null falls back to the built-in endpoint; an empty string is passed on
            // unchanged.
            endpoint ??= "https://api.x.ai/v1/chat/completions";
            
            using HttpClient client = new();
            client.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

            // Set timeout on HttpClient level for better control
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 600);

            var messageList = messages.Select(m => new { role = m.role, content = m.content }).ToArray();
            
            var requestBody = new
            {
                model = model,
                messages = messageList,
                temperature = temperature
            };

            var jsonSerializerOptions = new JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            };
            
            // Default serializer options keep the lowercase names of the anonymous type; the
            // case-insensitive options are used only for reading the reply.
            string jsonContent = JsonSerializer.Serialize(requestBody, options: null);
            StringContent httpContent = new(jsonContent, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await client.PostAsync(endpoint, httpContent);
            string responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Grok API Error [{response.StatusCode}]: {responseContent}");
            }

            ChatCompletionResponse? completion = JsonSerializer.Deserialize<ChatCompletionResponse>(responseContent, jsonSerializerOptions);

            // A null at any step of this chain leads to the exception below, while an empty
            // content string is returned as it is.
            string? result = completion?.choices?.FirstOrDefault()?.message?.content;
            
            if (result == null)
            {
                throw new InvalidOperationException("No content in AI response");
            }

            return result;
        }
        catch (Exception ex)
        {
            // This also wraps the HttpRequestException and InvalidOperationException thrown above,
            // so callers catch only Exception and must look at InnerException.
            throw new Exception($"Error calling AI API: {ex.Message}", ex);
        }
    }

    private class ChatCompletionResponse
    {
        public Choice[]? choices { get; set; }
    }

    private class Choice
    {
        public Message? message { get; set; }
    }

    private class Message
    {
        public string? content { get; set; }
    }
}
