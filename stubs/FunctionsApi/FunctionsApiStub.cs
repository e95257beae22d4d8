// Stand-in for the SODA PLUS backend (register, login, analyze, health) and for the chat-completions
// endpoint it hands out at login. It is NOT the real backend and NOT a model: every answer is computed
// from the request text. State lives in memory only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FunctionsApi;

/// <summary>
/// Small HTTP service on 127.0.0.1. Start it, point the backend client at <see cref="BaseUrl"/>
/// (no trailing slash, so "api/auth/login" resolves to /api/auth/login), and Stop or Dispose it.
/// </summary>
public sealed class FunctionsApiStub : IDisposable
{
    public const string ModelName = "stub-model";
    public const double Temperature = 0.3;
    public const int MaxTokens = 4096;
    public const int MonthlyLimit = 100_000;

    private static readonly Regex StatementLine =
        new(@"^(SELECT|INSERT|UPDATE|DELETE|EXEC|MERGE)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private sealed class User(Guid id, string email, string displayName, string apiKey)
    {
        public Guid Id { get; } = id;
        public string Email { get; } = email;
        public string DisplayName { get; } = displayName;
        public string ApiKey { get; } = apiKey;
        public string SessionToken { get; set; } = "";
        public int UsageThisMonth { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, User> _byId = new();
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private HttpListener? _listener;
    private Task? _loop;

    /// <summary>How many API keys can be handed out (one per registered user); more registrations get 503.</summary>
    public int KeyPoolSize { get; set; } = 100;

    /// <summary>Optional one-line-per-request log.</summary>
    public Action<string>? Log { get; set; }

    public int Port { get; private set; }
    public string RootUrl => $"http://127.0.0.1:{Port}";
    /// <summary>Value for the AzureFunctions:BaseUrl setting.</summary>
    public string BaseUrl => RootUrl + "/api";
    /// <summary>The apiEndpoint handed out at login.</summary>
    public string ChatEndpoint => RootUrl + "/v1/chat/completions";

    /// <summary>Starts listening; port 0 picks a free port. Returns the bound port.</summary>
    public int Start(int port = 0)
    {
        if (_listener != null) throw new InvalidOperationException("Already started.");
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            listener.Prefixes.Add($"http://localhost:{p}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (port == 0 && attempt < 10) { listener.Close(); continue; }
            _listener = listener;
            Port = p;
            _loop = Task.Run(() => LoopAsync(listener));
            return p;
        }
    }

    public void Stop()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        if (listener == null) return;
        listener.Stop();
        listener.Close();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* loop ends on its own */ }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The canned review: a "### Summary" whose intro counts the statement lines, then
    /// "### Category: Statements" with one Description/Priority/Estimated Effort block per statement
    /// line (first word SELECT, INSERT, UPDATE, DELETE, EXEC or MERGE).
    /// </summary>
    public static string BuildReview(string text)
    {
        var statements = text.Split('\n').Select(l => l.Trim()).Where(l => StatementLine.IsMatch(l)).ToList();
        var lines = new List<string>
        {
            "### Summary",
            $"Brief intro: Found {statements.Count} SQL statements.",
            "",
            "### Category: Statements",
        };
        foreach (var s in statements)
            lines.AddRange([$"Description: Review statement \"{s}\"", "Priority: Medium", "Estimated Effort: Low", ""]);
        return string.Join("\n", lines);
    }

    private async Task LoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { if (!listener.IsListening) break; continue; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        (int status, object body) result;
        try { result = Route(req); }
        catch (JsonException ex) { result = (400, Error("INVALID_JSON", "Malformed JSON body: " + ex.Message)); }
        catch (Exception ex) { result = (500, Error("INTERNAL_ERROR", ex.Message)); }
        Log?.Invoke($"{req.HttpMethod} {req.Url?.AbsolutePath} -> {result.status}");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(result.body);
            ctx.Response.StatusCode = result.status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch { /* client went away */ }
    }

    private (int, object) Route(HttpListenerRequest req)
    {
        var path = (req.Url?.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
        return (req.HttpMethod, path) switch
        {
            ("GET", "/api/health") => (200, new { status = "healthy" }),
            ("POST", "/api/auth/register") => Register(ReadJson(req)),
            ("POST", "/api/auth/login") => Login(ReadJson(req)),
            ("POST", "/api/grok/analyze") => Analyze(req, ReadJson(req)),
            ("POST", "/v1/chat/completions") => Chat(req),
            _ => (404, Error("NOT_FOUND", $"No route for {req.HttpMethod} {path}")),
        };
    }

    private (int, object) Register(JsonElement body)
    {
        var email = Str(body, "email")?.Trim();
        var name = Str(body, "displayName")?.Trim();
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(name))
            return (400, Error("INVALID_REQUEST", "email and displayName are required."));
        lock (_gate)
        {
            if (_byEmail.ContainsKey(email))
                return (409, Error("USER_EXISTS", $"A user with email {email} already exists."));
            if (_keys.Count >= KeyPoolSize)
                return (503, Error("NO_API_KEYS", "The API key pool is used up."));
            var user = new User(Guid.NewGuid(), email, name, "stub-key-" + Guid.NewGuid().ToString("N"));
            _byEmail[email] = user;
            _byId[user.Id] = user;
            _keys.Add(user.ApiKey);
            return (200, NewSession(user));
        }
    }

    private (int, object) Login(JsonElement body)
    {
        var email = Str(body, "email")?.Trim();
        if (string.IsNullOrEmpty(email)) return (400, Error("INVALID_REQUEST", "email is required."));
        lock (_gate)
        {
            return _byEmail.TryGetValue(email, out var user)
                ? (200, NewSession(user))
                : (404, Error("USER_NOT_FOUND", "User not found"));
        }
    }

    // Caller holds _gate. A new token replaces the previous one, which stops working.
    private object NewSession(User u)
    {
        u.SessionToken = Guid.NewGuid().ToString("N");
        return new
        {
            userId = u.Id, email = u.Email, displayName = u.DisplayName, apiKey = u.ApiKey,
            sessionToken = u.SessionToken, apiEndpoint = ChatEndpoint, modelName = ModelName,
            temperature = Temperature, maxTokens = MaxTokens,
            usageThisMonth = u.UsageThisMonth, monthlyLimit = MonthlyLimit,
        };
    }

    private (int, object) Analyze(HttpListenerRequest req, JsonElement body)
    {
        var idText = req.Headers["x-user-id"] ?? Str(body, "userId");
        var token = req.Headers["X-Session-Token"];
        var prompt = Str(body, "prompt") ?? "";
        var code = Str(body, "sqlCode", "code") ?? "";
        var analysis = BuildReview(string.IsNullOrWhiteSpace(code) ? prompt : code);
        lock (_gate)
        {
            if (!Guid.TryParse(idText, out var id) || !_byId.TryGetValue(id, out var user))
                return (401, Error("USER_NOT_FOUND", "Unknown user."));
            if (string.IsNullOrEmpty(token) || token != user.SessionToken)
                return (401, Error("SESSION_INVALID", "Session token is not current; please log in again."));
            int tokens = Math.Max(1, (prompt.Length + code.Length + analysis.Length) / 4);
            user.UsageThisMonth += tokens;
            var usageTracking = new { tokensUsed = tokens, remainingThisMonth = Math.Max(0, MonthlyLimit - user.UsageThisMonth) };
            return (200, new { analysis, usageTracking });
        }
    }

    /// <summary>
    /// Only the bearer key and the messages array are read. Temperature, max_tokens and stream are
    /// ignored, so the reply is always a single JSON object with finish_reason "stop". A
    /// chat-completions service can instead stream the reply or cut it short.
    /// </summary>
    private (int, object) Chat(HttpListenerRequest req)
    {
        var auth = req.Headers["Authorization"] ?? "";
        var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        bool known;
        lock (_gate) known = _keys.Contains(key);
        // Errors here are a flat {error, message} object, unlike the OpenAI-style chat API, which
        // nests them as error.message and error.type.
        if (!known) return (401, Error("INVALID_API_KEY", "Unknown API key."));

        var body = ReadJson(req);
        string? last = null;
        if (body.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
            foreach (var m in messages.EnumerateArray())
                if (m.ValueKind == JsonValueKind.Object && string.Equals(Str(m, "role"), "user", StringComparison.OrdinalIgnoreCase))
                    last = Str(m, "content") ?? "";
        if (last == null) return (400, Error("INVALID_REQUEST", "messages must contain a user message."));

        // ChartWindow's request (a system message asking for a Mermaid graph) gets the chart its user message carries.
        bool asksGraph = messages.EnumerateArray().Any(m => m.ValueKind == JsonValueKind.Object &&
            string.Equals(Str(m, "role"), "system", StringComparison.OrdinalIgnoreCase) && (Str(m, "content") ?? "").Contains("Mermaid graph"));
        int graph = last.IndexOf("graph TD", StringComparison.Ordinal);
        var content = asksGraph && graph >= 0 ? last[graph..] : BuildReview(last);
        // Token counts are estimates: a quarter of the character count plus one, so a 40-character
        // message gives 11. A real model service reports its tokenizer's counts instead.
        int promptTokens = last.Length / 4 + 1, completionTokens = content.Length / 4 + 1;
        // The model field echoes whatever model the request named, or stub-model if it named none,
        // where a real service reports the model that actually answered.
        return (200, new
        {
            id = "chatcmpl-stub-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = Str(body, "model") ?? ModelName,
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
        });
    }

    private static object Error(string error, string message) => new { error, message };

    private static JsonElement ReadJson(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        using var doc = JsonDocument.Parse(reader.ReadToEnd());
        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("The body must be a JSON object.");
        return doc.RootElement.Clone();
    }

    // String property by name, ignoring case and underscores (sqlCode, SqlCode, sql_code).
    private static string? Str(JsonElement obj, params string[] names)
    {
        foreach (var p in obj.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String &&
                names.Any(n => string.Equals(n, p.Name.Replace("_", ""), StringComparison.OrdinalIgnoreCase)))
                return p.Value.GetString();
        return null;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }
}
