/*
 * Wraps the backend HTTP API for user registration, login, AI analysis and a health probe, all
 * sent through one injected HttpClient. The constructor fixes that client's base address and
 * optional function-key header once. Each call builds a JSON body and posts it to a path relative
 * to the base address. Known failure statuses become InvalidOperationException or
 * UnauthorizedAccessException carrying the server's message. Only the analysis call adds the
 * session-token and user-id headers. Every public call except the health check logs a failure and
 * rethrows it; the health check reports any failure as false.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SODA_PLUS_MAIN.Models.ApiClient;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// HTTP client for SODA PLUS User & Grok Azure Functions API
    /// </summary>
    public class SodaPlusApiClient : ISodaPlusApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SodaPlusApiClient> _logger;
        private readonly string _functionKey;
        private readonly string _baseUrl;

        /// <summary>
        /// BaseAddress and DefaultRequestHeaders are changed on the injected client, so that client
        /// must not have sent a request yet, because HttpClient refuses such changes afterwards.
        /// The function-key header then goes out on every request this instance makes.
        /// </summary>
        public SodaPlusApiClient(HttpClient httpClient, IConfiguration configuration, ILogger<SodaPlusApiClient> logger)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Relative paths like api/auth/login resolve against this base by standard URI rules.
            // With a base ending in /api and no trailing slash, the last segment is replaced, so
            // the request goes to .../api/auth/login rather than .../api/api/auth/login.
            _baseUrl = _configuration["AzureFunctions:BaseUrl"]
                ?? "https://functions-api.example/api";

            // A missing key becomes an empty string, which skips the header below.
            _functionKey = _configuration["AzureFunctions:FunctionKey"]
                ?? string.Empty;

            _httpClient.BaseAddress = new Uri(_baseUrl);

            // Add Azure Functions key header if configured
            if (!string.IsNullOrEmpty(_functionKey))
            {
                _httpClient.DefaultRequestHeaders.Add("x-functions-key", _functionKey);
            }

            _logger.LogInformation("SODA PLUS API Client initialized: {BaseUrl}", _baseUrl);
        }

        /// <summary>
        /// Adds the current session token to request headers for backend validation
        /// </summary>
        private void AddSessionTokenHeader(HttpRequestMessage request)
        {
            // The token is read on each request rather than stored as a default header, so a token
            // that changes between calls is picked up. With no token the request goes out without
            // the header.
            var sessionToken = UserSessionManager.GetSessionToken();
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers.Add("X-Session-Token", sessionToken);
                _logger.LogDebug("Added session token to request");
            }
        }

        public async Task<UserLoginResponse> RegisterAsync(
            string email,
            string displayName,
            string? company = null,
            string environment = "SANDBOX",
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Registering new user: {Email}", email);

                var request = new UserRegistrationRequest
                {
                    Email = email,
                    DisplayName = displayName,
                    Company = company,
                    Environment = environment
                };

                // camelCase names plus WhenWritingNull leave a null company out of the body, so it
                // holds only email, displayName and environment (SANDBOX by default).
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var json = JsonSerializer.Serialize(request, jsonOptions);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                _logger.LogInformation("Sending registration request JSON: {Json}", json);

                var response = await _httpClient.PostAsync(
                    "api/auth/register",
                    content,
                    cancellationToken);

                // Conflict and ServiceUnavailable are the two statuses turned into readable
                // messages. The InvalidOperationException they raise reaches the general handler
                // below, which logs it with the email and rethrows it unchanged.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    throw new InvalidOperationException($"User already exists: {errorResponse?.Message}");
                }

                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    throw new InvalidOperationException($"No API keys available: {errorResponse?.Message}");
                }

                // Any other failure status throws HttpRequestException carrying that status, which
                // passes through the general catch; only failures without a status are rewrapped
                // below as a connectivity message.
                response.EnsureSuccessStatusCode();

                // ReadFromJsonAsync uses web defaults, so property names match regardless of case.
                // A literal null body yields null, which the coalesce on the return line turns
                // into an exception.
                var result = await response.Content.ReadFromJsonAsync<UserLoginResponse>(cancellationToken);

                _logger.LogInformation("User registered successfully: {UserId}", result?.UserId);

                return result ?? throw new InvalidOperationException("Registration response was null");
            }
            catch (HttpRequestException ex) when (ex.StatusCode == null)
            {
                _logger.LogError(ex, "HTTP error during user registration");
                throw new InvalidOperationException("Failed to register user. Please check your internet connection.", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error registering user: {Email}", email);
                throw;
            }
        }

        public async Task<UserLoginResponse> LoginAsync(
            string email,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("=== LOGIN DEBUG START ===");
                _logger.LogInformation("Input Email: {Email}", email);
                _logger.LogInformation("BaseAddress: {BaseAddress}", _httpClient.BaseAddress);

                var request = new UserLoginRequest
                {
                    Email = email
                };

                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var json = JsonSerializer.Serialize(request, jsonOptions);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                _logger.LogInformation("Serialized JSON: {Json}", json);
                _logger.LogInformation("Posting to relative URL: auth/login");

                var response = await _httpClient.PostAsync(
                    "api/auth/login",
                    content,
                    cancellationToken);

                _logger.LogInformation("Response Status: {StatusCode}", response.StatusCode);
                _logger.LogInformation("Request URI: {RequestUri}", response.RequestMessage?.RequestUri);

                // The body is read as text once, before any status check, so the 404 message can
                // quote it. The content is buffered, so the later reads in this method see the
                // same text.
                var responseBody = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("Response Body Length: {Length}", responseBody.Length);
                _logger.LogInformation("Response Content-Type: {ContentType}", response.Content.Headers.ContentType);
                _logger.LogInformation("=== LOGIN DEBUG END ===");

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new InvalidOperationException(
                        $"User not found. Response: {responseBody}");
                }

                // Forbidden is read as an error object. A non-JSON body would make this read
                // throw, and the general handler logs and rethrows that exception.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    throw new InvalidOperationException($"Account disabled: {errorResponse?.Message}");
                }

                // Any other non-2xx status, such as 500, ends here with the raw body in the
                // message. Statuses never raise HttpRequestException in this method, so the
                // HttpRequestException handler below only sees transport failures.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    throw new InvalidOperationException(
                        $"Login failed with status {response.StatusCode}: {errorBody}");
                }

                // Read as string first to check for error response
                responseBody = await response.Content.ReadAsStringAsync();
                
                // Check if it's an error response (has "error" property)
                if (responseBody.Contains("\"error\""))
                {
                    // A 2xx body can still carry an "error" property; the text check is a plain
                    // substring match that only finds candidates, and a body fails here only when
                    // its own "error" property is set.
                    try
                    {
                        // The InvalidOperationException thrown on the next line is not a
                        // JsonException, so it leaves the inner catch and reaches the caller
                        // through the general handler. A body whose error property is null falls
                        // through to normal parsing.
                        var errorResponse = JsonSerializer.Deserialize<ApiErrorResponse>(responseBody, jsonOptions);
                        if (errorResponse?.Error != null)
                            throw new InvalidOperationException($"Login failed: {errorResponse?.Message ?? "Unknown error"}\nDetails: {errorResponse?.Details}");
                    }
                    catch (JsonException)
                    {
                        throw new InvalidOperationException($"Login failed with error response: {responseBody}");
                    }
                }
                
                // jsonOptions keeps the default case-sensitive matching, so the success body must
                // use camelCase names such as apiKey and displayName for those properties to bind.
                var result = JsonSerializer.Deserialize<UserLoginResponse>(responseBody, jsonOptions);

                if (result == null)
                {
                    throw new InvalidOperationException("Login response was null");
                }

                // A login is accepted only with both an API key and a display name; the user id is
                // logged but not checked.
                if (string.IsNullOrEmpty(result.ApiKey))
                {
                    throw new InvalidOperationException($"Login succeeded but API key is missing from response. Response: {responseBody}");
                }

                if (string.IsNullOrEmpty(result.DisplayName))
                {
                    throw new InvalidOperationException("Login succeeded but user data is incomplete.");
                }

                _logger.LogInformation("User logged in successfully: {UserId}", result.UserId);

                return result;
            }
            catch (HttpRequestException ex)
            {
                // Unlike registration, every HttpRequestException here is rewrapped as a
                // connectivity message, whatever its status.
                _logger.LogError(ex, "HTTP error during user login");
                throw new InvalidOperationException("Failed to login. Please check your internet connection.", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error logging in user: {Email}", email);
                throw;
            }
        }

        public async Task<GrokAnalysisResponse> AnalyzeAsync(
            Guid userId,
            string prompt,
            string sqlCode,
            string analysisType,
            string objectName,
            string environment,
            CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Analyzing object {ObjectName} for user {UserId}", objectName, userId);

                // Model, token limit and temperature are read from configuration on each call,
                // with fallbacks. A non-numeric MaxTokens or Temperature makes the parse throw,
                // which the general handler logs and rethrows. Temperature uses the invariant
                // culture, so "0.3" parses as 0.3 even where the system culture uses a comma as
                // the decimal separator.
                var request = new GrokAnalysisRequest
                {
                    UserId = userId,
                    Prompt = prompt,
                    SqlCode = sqlCode,
                    AnalysisType = analysisType,
                    ObjectName = objectName,
                    Environment = environment,
                    Model = _configuration["Grok:Model"] ?? "grok-2-1212",
                    MaxTokens = int.Parse(_configuration["Grok:MaxTokens"] ?? "4096"),
                    Temperature = double.Parse(_configuration["Grok:Temperature"] ?? "0.3", CultureInfo.InvariantCulture)
                };

                // Send request with session token header
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/grok/analyze")
                {
                    Content = JsonContent.Create(request)
                };
                AddSessionTokenHeader(httpRequest);
                // The user id travels both in the request body and in this header.
                httpRequest.Headers.Add("x-user-id", userId.ToString());
                
                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

                // The server error code SESSION_INVALID becomes an exception whose message is
                // exactly that string. The first catch filter matches it, and callers can test for
                // it to send the user back to login. Any other 401 becomes an "Invalid user"
                // message.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    
                    if (errorResponse?.Error == "SESSION_INVALID")
                    {
                        throw new UnauthorizedAccessException("SESSION_INVALID");
                    }
                    
                    throw new UnauthorizedAccessException($"Invalid user: {errorResponse?.Message}");
                }

                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    throw new InvalidOperationException($"Rate limit exceeded: {errorResponse?.Message}");
                }

                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken);
                    throw new InvalidOperationException($"Service unavailable: {errorResponse?.Message}");
                }

                // Statuses not handled above throw HttpRequestException here, which the handler
                // below rewraps as a connectivity message.
                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadFromJsonAsync<GrokAnalysisResponse>(cancellationToken);

                // Null-conditional access keeps a null result from throwing while logging; the
                // null is rejected on the return line.
                _logger.LogInformation(
                    "Analysis completed: {ObjectName}, Tokens: {Tokens}, Remaining: {Remaining}",
                    objectName,
                    result?.UsageTracking.TokensUsed,
                    result?.UsageTracking.RemainingThisMonth);

                return result ?? throw new InvalidOperationException("Analysis response was null");
            }
            catch (UnauthorizedAccessException ex) when (ex.Message == "SESSION_INVALID")
            {
                // This is logged only as a warning and rethrown as is, so the SESSION_INVALID
                // message survives. Other UnauthorizedAccessException cases fall through to the
                // general handler.
                _logger.LogWarning("Session invalid during analysis - user must re-login");
                throw;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP error during AI analysis");
                throw new InvalidOperationException("Failed to analyze. Please check your internet connection.", ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing object: {ObjectName}", objectName);
                throw;
            }
        }

        public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Any thrown exception, including cancellation through the token, is logged and
                // reported as false, as is a non-2xx response. Callers get a plain
                // reachable-or-not answer.
                var response = await _httpClient.GetAsync("api/health", cancellationToken);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Health check failed");
                return false;
            }
        }
    }
}
