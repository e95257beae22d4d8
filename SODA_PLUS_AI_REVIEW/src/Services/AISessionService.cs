/*
 * Keeps AI review sessions in memory and sends prompts to the chat service. AnalyzeObjectAsync is
 * a one-shot path: it builds a prompt with the prompt service, posts it through the static
 * ApiService, parses the reply and returns every failure as an unsuccessful AIResponse.
 * SendPromptAsync is the conversational path: it needs a session created by CreateSessionAsync,
 * records both sides in that session and uses IGrokAPIService, and its failures propagate to the
 * caller. The configuration service and the API client are resolved from the service provider on
 * every call. Closing a session only marks it inactive, so it stays in the dictionary,
 * GetSessionAsync still returns it and SendPromptAsync still accepts it.
 */
using Microsoft.Extensions.DependencyInjection;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_DEPENDENCIES.Models;

namespace SODA_PLUS_AI_REVIEW.Services
{
    public class AISessionService : IAISessionService
    {
        private readonly IAIPromptService _promptService;
        private readonly IAIResponseParser _responseParser;
        /// <summary>
        /// Keyed by the GUID string made in CreateSessionAsync; entries are never removed.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AIConversation> _activeSessions;
        private readonly IServiceProvider _serviceProvider;

        public event EventHandler<AIResponse>? ResponseReceived;
        public event EventHandler<string>? SessionStatusChanged;

        public AISessionService(IAIPromptService promptService, IAIResponseParser responseParser, IServiceProvider serviceProvider)
        {
            _promptService = promptService ?? throw new ArgumentNullException(nameof(promptService));
            _responseParser = responseParser ?? throw new ArgumentNullException(nameof(responseParser));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _activeSessions = new System.Collections.Concurrent.ConcurrentDictionary<string, AIConversation>();
        }

        /// <summary>
        /// Has no awaits, so it completes synchronously. Context keeps the object, connection
        /// string and environment for later use by callers.
        /// </summary>
        public async Task<AIConversation> CreateSessionAsync(ObjectInfo objectInfo, string connectionString)
        {
            var session = new AIConversation
            {
                SessionId = Guid.NewGuid().ToString(),
                Title = $"AI Review: {objectInfo.FullName}",
                CreatedAt = DateTime.Now,
                IsActive = true
            };

            session.Context["ObjectInfo"] = objectInfo;
            session.Context["ConnectionString"] = connectionString;
            session.Context["Environment"] = objectInfo.Environment;

            _activeSessions[session.SessionId] = session;
            SessionStatusChanged?.Invoke(this, $"Created session for {objectInfo.FullName}");

            return session;
        }

        public async Task<AIResponse> AnalyzeObjectAsync(AIRequest request)
        {
            try
            {
                // Disabled, unconfigured and service-error cases throw, so they come back as an
                // unsuccessful response from the catch below.
                var rawResponse = await GenerateAnalysisAsync(request);

                var response = _responseParser.ParseResponse(rawResponse, request.PromptType);
                // The event fires only when no exception occurred, but the parsed response may
                // still have IsSuccess false, for example for a reply under 10 characters.
                ResponseReceived?.Invoke(this, response);

                return response;
            }
            catch (Exception ex)
            {
                // Both Content and ErrorMessage carry ex.Message, which for service errors is the
                // multi-line block built in GenerateAnalysisAsync. ResponseReceived is not raised
                // on this path.
                return new AIResponse
                {
                    Content = $"Error analyzing {request.ObjectName}: {ex.Message}",
                    PromptType = request.PromptType,
                    IsSuccess = false,
                    ErrorMessage = ex.Message,
                    Timestamp = DateTime.Now
                };
            }
        }

        public async Task<AIResponse> SendPromptAsync(string sessionId, string prompt, AIPromptType promptType = AIPromptType.Summary)
        {
            if (!_activeSessions.TryGetValue(sessionId, out var session))
                throw new InvalidOperationException($"Session {sessionId} not found");

            // The user message is recorded before the call, so it stays in history even if the
            // call fails.
            session.AddUserMessage(prompt);

            // Exceptions from here are not caught, so the caller gets the
            // InvalidOperationException and no AI message is added to the session.
            var rawResponse = await GenerateCustomResponseAsync(prompt, promptType, session);

            var response = _responseParser.ParseResponse(rawResponse, promptType);
            // History stores the raw reply text, not a formatted one.
            session.AddAIResponse(response.Content, promptType);

            ResponseReceived?.Invoke(this, response);
            return response;
        }

        public async Task<IEnumerable<AIConversation>> GetActiveSessionsAsync()
        {
            // The IsActive filter is lazy and runs when the caller enumerates the result, not when
            // the task completes.
            return await Task.FromResult(_activeSessions.Values.Where(s => s.IsActive));
        }

        public async Task<AIConversation?> GetSessionAsync(string sessionId)
        {
            // An unknown id leaves session null, so the task returns null.
            _activeSessions.TryGetValue(sessionId, out var session);
            return await Task.FromResult(session);
        }

        public async Task CloseSessionAsync(string sessionId)
        {
            // An unknown id is ignored and no status event is raised.
            if (_activeSessions.TryGetValue(sessionId, out var session))
            {
                session.IsActive = false;
                SessionStatusChanged?.Invoke(this, $"Closed session: {session.Title}");
            }
            await Task.CompletedTask;
        }

        private async Task<string> GenerateAnalysisAsync(AIRequest request)
        {
            // The checks run in order: service present, not disabled, configured. Each failure
            // throws, and AnalyzeObjectAsync turns it into a failed response.
            var configService = _serviceProvider.GetService<IAIConfigurationService>();
            if (configService == null)
            {
                throw new InvalidOperationException("AI configuration service not available");
            }

            // Check if Grok AI is disabled
            if (configService.GetDisableGrok())
            {
                throw new InvalidOperationException("Grok AI is disabled in configuration.");
            }

            if (!configService.IsConfigured())
            {
                throw new InvalidOperationException("Grok AI is not properly configured. Please check your API key and endpoint settings.");
            }

            // Generate the appropriate prompt based on the request
            var prompt = _promptService.BuildPrompt(request.PromptType, request.ObjectType, request.Code, request.Metadata);

            try
            {
                // Only this single user message is sent, so session history plays no part here.
                // Model, temperature and token limit are the fixed values inside ApiService, not
                // configuration values.
                var messages = new List<(string role, string content)>
                {
                    ("user", prompt)
                };

                return await ApiService.SendMessageAsync(
                    configService.GetApiKey(),
                    configService.GetApiEndpoint(),
                    messages
                );
            }
            catch (Exception ex)
            {
                // Failures are thrown with a text containing the full prompt and the endpoint, so
                // callers see them as a failed reply.
                throw new InvalidOperationException($"Grok AI Service Error\r\n" +
                       $"======================\r\n\r\n" +
                       $"Error: {ex.Message}\r\n" +
                       $"Endpoint: {configService.GetApiEndpoint()}\r\n" +
                       $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n" +
                       $"Generated Prompt (for debugging):\r\n{prompt}", ex);
            }
        }

        private async Task<string> GenerateCustomResponseAsync(string prompt, AIPromptType promptType, AIConversation session)
        {
            var configService = _serviceProvider.GetService<IAIConfigurationService>();
            var grokService = _serviceProvider.GetService<IGrokAPIService>();

            // This fixed text is returned as if it were a reply. At 44 characters it passes
            // ValidateResponse, so it is parsed as a success and stored in the session history.
            if (configService == null || grokService == null)
            {
                return "AI services not available for custom prompt.";
            }

            try
            {
                // Only the current prompt is sent, not the session's earlier messages. The session
                // is used only in the error text below.
                return await grokService.SendMessageAsync(prompt, configService.GetApiKey(), configService.GetApiEndpoint());
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Custom AI Response Error\r\n" +
                       $"========================\r\n\r\n" +
                       $"Error: {ex.Message}\r\n" +
                       $"Session: {session.Title}\r\n" +
                       $"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n" +
                       $"Original Prompt: {prompt}", ex);
            }
        }
    }
}
