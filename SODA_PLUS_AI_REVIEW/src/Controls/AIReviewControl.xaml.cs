/*
 * Hosts an AI code-review panel: it shows the prompt built for a request, sends that prompt on
 * demand through the session service, and shows the reply as plain text, as HTML in a WebView2
 * and, for improvement-type prompts, as parsed groups in an embedded RefactorControl.
 * InitializeWithSessionAsync has to run first, because Execute, the custom prompt and Store
 * Session return early or report nothing to store until _currentRequest and _currentSession are
 * set. WebView2 starts up on its own from the constructor. DisplayFormattedResponse waits on a
 * TaskCompletionSource for it and parks HTML in _pendingHtmlContent when it is not ready; the
 * startup routine loads that HTML later. _hasUnsavedChanges is set by successful replies, cleared
 * by a successful session store and checked on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;
using Clipboard = System.Windows.Clipboard;

namespace SODA_PLUS_AI_REVIEW.Controls
{
    /// <summary>
    /// Interaction logic for AIReviewControl.xaml
    /// </summary>
    public partial class AIReviewControl : UserControl
    {
        // AI Configuration Constants
        private const string AI_MODEL_NAME = "grok-code-fast-1";
        /// <summary>
        /// These constants, with the model name above, are read only by ShowGeneratedPrompt to fill
        /// the configuration notes of the prompt preview; the actual requests go through
        /// _aiSessionService.
        /// </summary>
        private const string AI_ENDPOINT = "https://api.x.ai/v1/chat/completions";
        private const double AI_TEMPERATURE = 0.7;
        private const int AI_MAX_TOKENS = 4000;

        /// <summary>
        /// Both services are injected and null-checked in the constructor; the parser and HTML
        /// formatter below are created per control.
        /// </summary>
        private readonly IAISessionService _aiSessionService;
        private readonly IAIPromptService _promptService;
        private readonly ImprovementParserService _parserService;
        private readonly AIResponseHtmlFormatter _htmlFormatter;
        /// <summary>
        /// The session, request and latest response, set by InitializeWithSessionAsync and by each
        /// reply; Store Session serializes all three together.
        /// </summary>
        private AIConversation? _currentSession;
        private AIRequest? _currentRequest;
        private AIResponse? _currentResponse;
        /// <summary>
        /// True after a successful analysis or custom prompt, false again only after Store Session
        /// writes a file; HandleUnsavedChanges reads it on close.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Holds the groups from the most recent improvement parse; cleared on every parse so
        /// groups from earlier replies never mix in.
        /// </summary>
        private List<ImprovementGroup> _improvementGroups = new List<ImprovementGroup>();
        /// <summary>
        /// The refactor view currently shown in the Refactor tab, replaced by a new instance on
        /// each successful parse.
        /// </summary>
        private RefactorControl? _refactorControl;
        /// <summary>
        /// Set only once EnsureCoreWebView2Async has finished; DisplayFormattedResponse loads HTML
        /// directly only when this is true.
        /// </summary>
        private bool _isWebViewInitialized = false;
        /// <summary>
        /// Completed exactly once with true or false by InitializeWebView2Async, so any number of
        /// DisplayFormattedResponse calls can await the same outcome.
        /// </summary>
        private TaskCompletionSource<bool>? _webViewInitializationSource;
        /// <summary>
        /// HTML that arrived before WebView2 was ready; InitializeWebView2Async shows it and then
        /// clears it on success.
        /// </summary>
        private string? _pendingHtmlContent = null;

        /// <summary>
        /// Event raised when the control wants to be closed
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Takes the session and prompt services; the rest of the setup happens in
        /// InitializeWithSessionAsync.
        /// </summary>
        public AIReviewControl(
            IAISessionService aiSessionService,
            IAIPromptService promptService)
        {
            // Must come first, because the WebView2 startup and key bindings below touch controls
            // created by the XAML.
            InitializeComponent();

            _aiSessionService = aiSessionService ?? throw new ArgumentNullException(nameof(aiSessionService));
            _promptService = promptService ?? throw new ArgumentNullException(nameof(promptService));
            _parserService = new ImprovementParserService();
            _htmlFormatter = new AIResponseHtmlFormatter();
            // Created before the startup call below, so that call always has a completion source
            // to signal.
            _webViewInitializationSource = new TaskCompletionSource<bool>();

            // Initialize WebView2 asynchronously
            InitializeWebView2Async();

            // Setup keyboard shortcuts
            InputBindings.Add(new KeyBinding(new RelayCommand(() => CopyResponse_Click(this, new RoutedEventArgs())),
                Key.C, ModifierKeys.Control));
            // Ctrl+S runs the same handler as the Store Session button, so it also opens the save
            // dialog and clears the unsaved flag on success.
            InputBindings.Add(new KeyBinding(new RelayCommand(() => StoreSession_Click(this, new RoutedEventArgs())),
                Key.S, ModifierKeys.Control));
        }

        /// <summary>
        /// Initializes the AI review control with a pre-configured session and request for immediate AI processing
        /// </summary>
        public async Task InitializeWithSessionAsync(AIConversation session, AIRequest initialRequest)
        {
            // Assigned before the combo box selection is set, because the selection-change handler
            // ignores changes while _currentRequest is null.
            _currentSession = session;
            _currentRequest = initialRequest;

            // Display session
            DataContext = session;

            // Set initial prompt type and show generated prompt
            SetPromptTypeSelection(initialRequest.PromptType);
            // Builds and shows the prompt now without sending it; nothing goes to the AI until
            // ExecuteButton_Click.
            ShowGeneratedPrompt(initialRequest);

            // Show initial state - waiting for user to execute
            MainTabControl.SelectedItem = PromptTab;
            // Set after ShowGeneratedPrompt so this message replaces the status that method
            // writes.
            StatusText.Text = "Ready - Click 'Execute Analysis' to send prompt to AI";

            // Don't execute immediately - wait for user to click Execute button
            await Task.CompletedTask;
        }

        /// <summary>
        /// Initialize WebView2 control asynchronously to avoid blocking UI thread
        /// </summary>
        private async void InitializeWebView2Async()
        {
            // This method is async void and runs unawaited, so every failure must be caught here;
            // the outcome is reported only through the flag and the completion source.
            try
            {
                // Everything after this await resumes on the UI thread, which the NavigateToString
                // and header updates need.
                await FormattedWebView.EnsureCoreWebView2Async();
                _isWebViewInitialized = true;
                // TrySetResult releases any DisplayFormattedResponse call already waiting on the
                // 5-second race.
                _webViewInitializationSource?.TrySetResult(true);

                // Handle any pending content
                if (!string.IsNullOrEmpty(_pendingHtmlContent))
                {
                    // HTML parked by a timed-out DisplayFormattedResponse is shown here instead of
                    // the placeholder page.
                    FormattedWebView.NavigateToString(_pendingHtmlContent);
                    // Cleared so the same content is not loaded again later.
                    _pendingHtmlContent = null;

                    // Update tab header to show content is ready
                    FormattedViewTab.Header = "✨ Formatted View";

                    // Update status
                    StatusText.Text = StatusText.Text.Replace("WebView2 initializing...", "Formatted view ready");
                }
                else
                {
                    // Show initial placeholder in WebView2
                    FormattedWebView.NavigateToString(@"
                        <!DOCTYPE html>
                        <html>
                        <head>
                            <style>
                                body {
                                    font-family: 'Segoe UI', sans-serif;
                                    background: #1e1e1e;
                                    color: #d4d4d4;
                                    display: flex;
                                    justify-content: center;
                                    align-items: center;
                                    height: 100vh;
                                    margin: 0;
                                }
                                .placeholder {
                                    text-align: center;
                                    font-size: 18px;
                                    color: #808080;
                                }
                            </style>
                        </head>
                        <body>
                            <div class='placeholder'>
                                🤖 Execute an analysis to see formatted results
                            </div>
                        </body>
                        </html>");
                }
            }
            catch (Exception ex)
            {
                // Left false so later DisplayFormattedResponse calls store HTML as pending instead
                // of navigating a broken view.
                _isWebViewInitialized = false;

                // If WebView2 fails to initialize, use the TextBox fallback
                FormattedWebView.Visibility = Visibility.Collapsed;
                // The text placeholder takes the WebView's place and shows why the formatted view
                // is unavailable.
                FormattedViewPlaceholder.Visibility = Visibility.Visible;
                FormattedViewPlaceholder.Text = "WebView2 initialization failed: " + ex.Message;

                // Signals false so waiting callers show the failed state instead of waiting for
                // the timeout.
                _webViewInitializationSource?.TrySetResult(false);
            }
        }

        /// <summary>
        /// Execute analysis when user clicks the Execute button
        /// </summary>
        private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until InitializeWithSessionAsync has supplied a request.
            if (_currentRequest == null) return;

            // Uses _currentRequest itself, so a prompt type picked in the combo box since startup
            // is what gets sent.
            await PerformAnalysis(_currentRequest);
        }

        /// <summary>
        /// Sends the request, shows the reply as text, then as HTML, then parses improvements; each
        /// failure path leaves status and tab headers marked with an icon.
        /// </summary>
        private async Task PerformAnalysis(AIRequest request)
        {
            try
            {
                // Show progress
                StatusText.Text = "🤖 Sending to AI...";
                // The progress bar spins for the whole call and is stopped in the finally block
                // whatever the outcome.
                AnalysisProgress.IsIndeterminate = true;
                // Prevents a second click from starting a parallel analysis; the finally block
                // re-enables it.
                ExecuteButton.IsEnabled = false; // Disable execute button during analysis

                // Show processing message in response tab
                ResponseTextBox.Text = "🤖 Processing your request...\n\nPlease wait while AI analyzes your code...";
                // The Response tab is shown during processing; a successful improvement parse may
                // later move the user to the Refactor tab.
                MainTabControl.SelectedItem = ResponseTab;

                // Execute AI analysis
                var response = await _aiSessionService.AnalyzeObjectAsync(request);
                // Kept even on failure, so Store Session records the failed response too.
                _currentResponse = response;

                // Display response
                if (response.IsSuccess)
                {
                    // The plain-text view wraps the content with a type and timestamp header, and
                    // Copy and Store Results save that whole text.
                    ResponseTextBox.Text = $@"=== AI ANALYSIS RESPONSE ===
Analysis Type: {response.PromptType.GetDisplayName()}
Completed: {response.Timestamp:yyyy-MM-dd HH:mm:ss}

{response.Content}

=== END OF RESPONSE ===";
                    StatusText.Text = $"✅ Analysis completed - {response.PromptType.GetDisplayName()}";
                    ResponseTab.Header = $"✅ AI Response";
                    // Only a successful reply marks the session unsaved; failed replies leave the
                    // flag as it was.
                    _hasUnsavedChanges = true;

                    // Generate HTML formatted view
                    await DisplayFormattedResponse(response);

                    // Parse improvements for improvement-related responses
                    await ParseImprovementsFromResponse(response);
                }
                else
                {
                    // Failure text uses the response's own ErrorMessage and Timestamp; the
                    // Refactor tab is left as it was.
                    ResponseTextBox.Text = $@"❌ ANALYSIS FAILED
Error: {response.ErrorMessage}

Timestamp: {response.Timestamp:yyyy-MM-dd HH:mm:ss}

Please try again or contact support if the issue persists.";
                    StatusText.Text = "❌ Analysis failed";
                    ResponseTab.Header = "❌ AI Response";
                    FormattedViewTab.Header = "❌ Formatted View";
                }
            }
            catch (Exception ex)
            {
                // Shows the message and stack trace of any exception thrown while requesting or
                // displaying.
                ResponseTextBox.Text = $@"💥 UNEXPECTED ERROR
Exception: {ex.Message}

Stack Trace:
{ex.StackTrace}

Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                StatusText.Text = "💥 Error occurred";
                ResponseTab.Header = "💥 AI Response";
                FormattedViewTab.Header = "💥 Formatted View";
            }
            finally
            {
                // Runs on every path, including exceptions, so the button never stays disabled.
                AnalysisProgress.IsIndeterminate = false;
                ExecuteButton.IsEnabled = true; // Re-enable execute button
            }
        }

        /// <summary>
        /// Handle close button click
        /// </summary>
        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Check for unsaved changes before closing
            if (HandleUnsavedChanges())
            {
                // HandleUnsavedChanges returns true when the user cancels or the save did not
                // happen.
                return; // User cancelled close operation
            }

            // Closing is left to whoever subscribes to CloseRequested; with no subscriber nothing
            // happens.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Display formatted HTML response in the formatted view tab
        /// </summary>
        private async Task DisplayFormattedResponse(AIResponse response)
        {
            // Formats a successful reply as HTML and either loads it, parks it for later, or marks
            // the formatted view failed; failed replies are ignored.
            try
            {
                if (response.IsSuccess)
                {
                    // Generate HTML formatted version
                    string html = _htmlFormatter.FormatAsHtml(response.Content, response.PromptType, response);

                    // Set up timeout for WebView2 initialization (5 seconds)
                    if (_webViewInitializationSource != null)
                    {
                        // Waits at most 5 seconds for WebView2; if startup finishes first, its
                        // true/false result decides the path below.
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5));
                        var completedTask = await Task.WhenAny(_webViewInitializationSource.Task, timeoutTask);

                        // On timeout the HTML is parked, and InitializeWebView2Async loads it if
                        // startup later succeeds.
                        if (completedTask == timeoutTask)
                        {
                            // WebView2 is still initializing - store for later display
                            _pendingHtmlContent = html;
                            FormattedViewTab.Header = "⏳ Formatted View (Loading...)";

                            // Show initialization status
                            if (!StatusText.Text.Contains("WebView2 initializing"))
                            {
                                // The Contains check keeps repeated timeouts from adding the
                                // suffix more than once.
                                StatusText.Text += " | WebView2 initializing...";
                            }

                            return;
                        }

                        // Check if initialization was successful
                        bool isInitializationSuccessful = await _webViewInitializationSource.Task;

                        // False means startup threw; the fallback text placeholder is already
                        // visible.
                        if (!isInitializationSuccessful)
                        {
                            FormattedViewTab.Header = "❌ Formatted View";
                            StatusText.Text = StatusText.Text.Replace(" | WebView2 initializing...", " | WebView2 failed");
                            return;
                        }
                    }

                    // Load HTML into WebView2 if initialized
                    if (_isWebViewInitialized)
                    {
                        // Loads the formatted HTML straight into the ready WebView2.
                        FormattedWebView.NavigateToString(html);

                        // Update tab header
                        FormattedViewTab.Header = "✨ Formatted View";

                        // Update status
                        if (!StatusText.Text.Contains("Formatted view ready"))
                            StatusText.Text += " | Formatted view ready";

                        // Remove initialization status
                        StatusText.Text = StatusText.Text.Replace(" | WebView2 initializing...", "");
                    }
                    else
                    {
                        // Store for when WebView2 is ready
                        _pendingHtmlContent = html;
                        // Reached only when no completion source exists and WebView2 is not ready;
                        // the HTML is kept for a later startup.
                        FormattedViewTab.Header = "⏳ Formatted View (Pending)";
                    }
                }
            }
            catch (Exception ex)
            {
                // Formatter or navigation errors only mark this view failed; the text reply stays
                // shown.
                FormattedViewTab.Header = "❌ Formatted View";
                StatusText.Text = StatusText.Text.Replace(" | WebView2 initializing...", "") + " | Formatting failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Parse improvement recommendations from AI response and populate refactor panel
        /// </summary>
        private async Task ParseImprovementsFromResponse(AIResponse response)
        {
            // Fills the Refactor tab from the reply for improvement-type prompts and resets it for
            // every other type.
            try
            {
                // Check if this is an improvement-related response
                if (IsImprovementResponse(response.PromptType))
                {
                    // Parse improvements using the service
                    var improvements = _parserService.ParseImprovementsStructured(response.Content);

                    // Update improvement groups collection
                    _improvementGroups.Clear();
                    // Copied one by one into the field list, which was cleared just above.
                    foreach (var improvement in improvements)
                    {
                        _improvementGroups.Add(improvement);
                    }

                    // Check if we have any improvement groups to refactor
                    if (_improvementGroups.Any())
                    {
                        // Update tab header with count
                        RefactorTab.Header = $"🔧 Refactor ({_improvementGroups.Count} groups)";

                        // Update status
                        StatusText.Text += $" | {_improvementGroups.Count} improvement groups parsed";

                        // Open refactor control directly in Refactor tab
                        OpenRefactorInTab(_improvementGroups.ToList());

                        // Switch to Refactor tab
                        MainTabControl.SelectedItem = RefactorTab;
                    }
                    else
                    {
                        // No structured improvements found, but it's an improvement response
                        RefactorTab.Header = "🔧 Refactor";
                        // With zero groups the placeholder returns and any earlier refactor view
                        // is removed.
                        RefactorPlaceholder.Visibility = Visibility.Visible;
                        RefactorContentPresenter.Content = null;
                        StatusText.Text += " | No structured improvements found";
                    }
                }
                else
                {
                    // Clear improvements if not an improvement response
                    _improvementGroups.Clear();
                    // Other prompt types also reset the tab, so groups from an earlier improvement
                    // reply do not remain.
                    RefactorTab.Header = "🔧 Refactor";
                    RefactorPlaceholder.Visibility = Visibility.Visible;
                    RefactorContentPresenter.Content = null;
                }
            }
            catch (Exception ex)
            {
                // Log parsing error but don't disrupt user flow
                StatusText.Text += " | Parsing failed: " + ex.Message;

                // Show debug info for debugging purposes
                MessageBox.Show($"Error parsing improvements: {ex.Message}\n\nStack: {ex.StackTrace}",
                    "Parsing Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Check if the prompt type corresponds to an improvement-related analysis
        /// </summary>
        private bool IsImprovementResponse(AIPromptType promptType)
        {
            // Lists every prompt type whose reply is parsed for improvement groups; any other
            // type, Summary included, counts as false.
            return promptType == AIPromptType.LowHangingImprovements ||
                   promptType == AIPromptType.DeeperImprovements1 ||
                   promptType == AIPromptType.DeeperImprovements2 ||
                   promptType == AIPromptType.DeeperImprovements3 ||
                   promptType == AIPromptType.DeeperImprovements4 ||
                   promptType == AIPromptType.BestPractices ||
                   promptType == AIPromptType.Refactoring ||
                   promptType == AIPromptType.SecurityAnalysis ||
                   promptType == AIPromptType.PerformanceAnalysis;
        }

        /// <summary>
        /// Set the selected prompt type in the combo box
        /// </summary>
        private void SetPromptTypeSelection(AIPromptType promptType)
        {
            // Every combo box item must be a ComboBoxItem, or the cast in this loop throws.
            foreach (ComboBoxItem item in PromptTypeComboBox.Items)
            {
                // Matches the item's Tag text to the enum name; if no item matches, the current
                // selection is left unchanged.
                if (item.Tag?.ToString() == promptType.ToString())
                {
                    PromptTypeComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Show the generated prompt that will be sent to the AI model (for debugging/monitoring)
        /// </summary>
        private void ShowGeneratedPrompt(AIRequest request)
        {
            try
            {
                // Builds the prompt through the prompt service from the request's type, object
                // type, code and metadata; the preview shows exactly that text.
                var prompt = _promptService.BuildPrompt(
                    request.PromptType,
                    request.ObjectType,
                    request.Code,
                    request.Metadata);

                // The preview adds object details and the configuration constants around the
                // prompt.
                PromptTextBox.Text = $@"=== AI Analysis Request ===
Object: {request.ObjectName}
Type: {request.ObjectType}
Environment: {request.Environment}
Prompt Type: {request.PromptType.GetDisplayName()}

Generated at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}

=== FULL PROMPT TO BE SENT ===
{prompt}

=== CONFIGURATION NOTES ===
• Using prompt template from appsettings.json
• Model: {AI_MODEL_NAME}
• Temperature: {AI_TEMPERATURE}
• Max Tokens: {AI_MAX_TOKENS}
• Endpoint: {AI_ENDPOINT}";

                StatusText.Text = $"Ready to send {request.PromptType.GetDisplayName()} prompt to Grok";
            }
            catch (Exception ex)
            {
                // A prompt service failure is shown in the preview instead of being passed to the
                // caller.
                PromptTextBox.Text = $"Error generating prompt: {ex.Message}";
                StatusText.Text = "Error generating prompt";
            }
        }

        /// <summary>
        /// Handle prompt type selection change
        /// </summary>
        private void PromptTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made before a request exists and items that are not ComboBoxItems.
            if (_currentRequest != null && PromptTypeComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // Items whose Tag does not parse as an AIPromptType are ignored.
                if (Enum.TryParse<AIPromptType>(selectedItem.Tag?.ToString(), out var promptType))
                {
                    // Changes the shared request in place, so the next Execute and a later Store
                    // Session both use the new type.
                    _currentRequest.PromptType = promptType;
                    ShowGeneratedPrompt(_currentRequest);

                    // Switch to prompt tab and clear response to show user they need to execute
                    ResponseTextBox.Text = "Select 'Execute Analysis' to run this prompt type...";
                    ResponseTab.Header = "🤖 AI Response";
                    MainTabControl.SelectedItem = PromptTab;
                }
            }
        }

        /// <summary>
        /// Handle custom prompt button click
        /// </summary>
        private async void CustomPromptButton_Click(object sender, RoutedEventArgs e)
        {
            // Needs a session and non-blank text; otherwise the click is ignored.
            if (_currentSession == null || string.IsNullOrWhiteSpace(CustomPromptTextBox.Text))
                return;

            try
            {
                StatusText.Text = "🚀 Sending custom prompt...";
                AnalysisProgress.IsIndeterminate = true;
                // Only this button is disabled during the call; it is re-enabled in the finally
                // block.
                CustomPromptButton.IsEnabled = false;

                // Update prompt text box to show what's being sent
                PromptTextBox.Text = $@"=== CUSTOM PROMPT ===
Session: {_currentSession.Title}
Sent: {DateTime.Now:yyyy-MM-dd HH:mm:ss}

{CustomPromptTextBox.Text}";

                // Show processing state in response tab
                ResponseTextBox.Text = "🚀 Processing custom prompt...\n\nPlease wait...";
                MainTabControl.SelectedItem = ResponseTab;

                // Sent within the existing session by its id, always tagged as
                // AIPromptType.Summary.
                var response = await _aiSessionService.SendPromptAsync(
                    _currentSession.SessionId,
                    CustomPromptTextBox.Text,
                    AIPromptType.Summary);

                // Replaces the analysis response, so Store Session then saves this custom reply
                // next to the original request.
                _currentResponse = response;

                // The typed prompt stays in its box on failure so it can be sent again.
                if (!response.IsSuccess)
                {
                    ResponseTextBox.Text = $"❌ Custom prompt failed: {response.ErrorMessage}";
                    StatusText.Text = "❌ Custom prompt failed";
                    ResponseTab.Header = "❌ AI Response";
                    return;
                }

                // Only the text view is updated; the formatted view and Refactor tab keep showing
                // the last analysis.
                ResponseTextBox.Text = $@"=== CUSTOM AI RESPONSE ===
Completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}

{response.Content}

=== END OF RESPONSE ===";

                // Cleared only after a successful reply.
                CustomPromptTextBox.Clear();
                StatusText.Text = "✅ Custom prompt completed";
                ResponseTab.Header = "✅ AI Response";
                // A completed custom prompt, like a completed analysis, marks the session as
                // unsaved.
                _hasUnsavedChanges = true;
            }
            catch (Exception ex)
            {
                ResponseTextBox.Text = $"❌ Custom prompt failed: {ex.Message}";
                StatusText.Text = "❌ Custom prompt failed";
                ResponseTab.Header = "❌ AI Response";
            }
            finally
            {
                AnalysisProgress.IsIndeterminate = false;
                CustomPromptButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handle copy response button click
        /// </summary>
        private void CopyResponse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the whole Response tab text, including the header block added by
                // PerformAnalysis.
                if (!string.IsNullOrWhiteSpace(ResponseTextBox.Text))
                {
                    // Clipboard access can throw, for example when another process holds the
                    // clipboard; the catch reports it in the status bar.
                    Clipboard.SetText(ResponseTextBox.Text);
                    StatusText.Text = "✅ Response copied to clipboard";
                }
                else
                {
                    StatusText.Text = "❌ No response to copy";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"❌ Failed to copy: {ex.Message}";
            }
        }

        /// <summary>
        /// Handle store session button click
        /// </summary>
        private void StoreSession_Click(object sender, RoutedEventArgs e)
        {
            // Writes the session, request and latest response to one JSON file picked by the user.
            try
            {
                // Without a session the unsaved flag stays set, so a close that tried to save is
                // cancelled.
                if (_currentSession == null)
                {
                    StatusText.Text = "❌ No session to store";
                    return;
                }

                // The default name joins the session id with a yyyyMMdd_HHmmss timestamp, so each
                // store suggests a new file.
                var saveDialog = new SaveFileDialog
                {
                    Title = "Store AI Session",
                    Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    DefaultExt = "json",
                    FileName = $"AI_Session_{_currentSession.SessionId}_{DateTime.Now:yyyyMMdd_HHmmss}.json"
                };

                // ShowDialog returns a nullable bool; Cancel or closing the dialog leaves the
                // unsaved flag unchanged.
                if (saveDialog.ShowDialog() == true)
                {
                    // Anonymous object, so the JSON has Session, Request, Response and ExportedAt
                    // properties; Request and Response may be null.
                    var sessionData = new
                    {
                        Session = _currentSession,
                        Request = _currentRequest,
                        Response = _currentResponse,
                        ExportedAt = DateTime.Now
                    };

                    var json = JsonSerializer.Serialize(sessionData, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                    File.WriteAllText(saveDialog.FileName, json);
                    StatusText.Text = $"✅ Session stored: {Path.GetFileName(saveDialog.FileName)}";
                    // Cleared only after the file was written, which HandleUnsavedChanges relies
                    // on to decide whether closing may go on.
                    _hasUnsavedChanges = false;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"❌ Failed to store session: {ex.Message}";
            }
        }

        /// <summary>
        /// Handle store results button click
        /// </summary>
        private void StoreResults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stores the Response tab text as shown, whether it is a reply, an error or the
                // processing message.
                if (string.IsNullOrWhiteSpace(ResponseTextBox.Text))
                {
                    StatusText.Text = "❌ No results to store";
                    return;
                }

                // Dots in the object name become underscores, so "dbo.Orders" gives
                // "AI_Results_dbo_Orders_<timestamp>.txt"; with no request or name the middle part
                // is empty.
                var saveDialog = new SaveFileDialog
                {
                    Title = "Store AI Results",
                    Filter = "Text Files (*.txt)|*.txt|Markdown Files (*.md)|*.md|All Files (*.*)|*.*",
                    DefaultExt = "txt",
                    FileName = $"AI_Results_{_currentRequest?.ObjectName?.Replace(".", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Does not clear the unsaved flag; only Store Session does.
                    File.WriteAllText(saveDialog.FileName, ResponseTextBox.Text);
                    StatusText.Text = $"✅ Results stored: {Path.GetFileName(saveDialog.FileName)}";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"❌ Failed to store results: {ex.Message}";
            }
        }

        /// <summary>
        /// Open refactor control directly in the Refactor tab
        /// </summary>
        private void OpenRefactorInTab(List<ImprovementGroup> groups)
        {
            // Replaces whatever refactor view was in the tab with a new one built from these
            // groups and the request's code.
            try
            {
                // Extract original code from available sources
                string originalCode = _currentRequest?.Code ?? "-- Original code not available --";

                // Create refactor control in-place
                _refactorControl = new RefactorControl(groups, originalCode);

                // Handle refactor control status changes
                _refactorControl.StatusChanged += (s, status) =>
                {
                    // Status messages from the refactor view overwrite the status bar.
                    StatusText.Text = status;
                };

                // Close returns the Refactor tab to its placeholder
                _refactorControl.CloseRequested += (s, e) =>
                {
                    // Closing the refactor view only removes it from the tab; the parsed groups
                    // stay in _improvementGroups.
                    RefactorContentPresenter.Content = null;
                    RefactorPlaceholder.Visibility = Visibility.Visible;
                };

                // Set the refactor control in the Refactor tab's ContentPresenter
                RefactorContentPresenter.Content = _refactorControl;

                // Hide the placeholder
                RefactorPlaceholder.Visibility = Visibility.Collapsed;

                // Switch to Refactor tab
                MainTabControl.SelectedItem = RefactorTab;

                // Update status
                StatusText.Text = $"Loaded {groups.Count} improvement group(s) for refactoring";
            }
            catch (Exception ex)
            {
                // Errors from building the refactor view are shown in a dialog and the status bar,
                // and nothing is rethrown.
                MessageBox.Show($"Error opening refactor control: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "❌ Error opening refactor control";
            }
        }

        /// <summary>
        /// Handle copy all text context menu click
        /// </summary>
        private void CopyAllText_Click(object sender, RoutedEventArgs e)
        {
            // The context menu reuses the copy handler, so both behave the same.
            CopyResponse_Click(sender, e);
        }

        /// <summary>
        /// Handle select all text context menu click
        /// </summary>
        private void SelectAllText_Click(object sender, RoutedEventArgs e)
        {
            ResponseTextBox.SelectAll();
            // Focus is needed for the selection to show and for keyboard copy to act on the text
            // box.
            ResponseTextBox.Focus();
        }

        /// <summary>
        /// Handle right-click on the response text box
        /// </summary>
        private void ResponseTextBox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Handle unsaved changes before closing
        /// </summary>
        private bool HandleUnsavedChanges()
        {
            // Returns true to cancel the close and false to let it go on; with no unsaved results
            // there is no prompt.
            if (!_hasUnsavedChanges)
                return false;

            var result = MessageBox.Show(
                "You have unsaved AI analysis results. Save before closing?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            // Cancel keeps the control open.
            if (result == MessageBoxResult.Cancel)
                return true; // Cancel close operation

            if (result == MessageBoxResult.Yes)
            {
                // Yes runs the normal save dialog; if the user cancels it or the write fails, the
                // flag stays true.
                StoreSession_Click(this, new RoutedEventArgs());
                // True here cancels the close, so results are never dropped after the user chose
                // to save them.
                return _hasUnsavedChanges; // If still unsaved, cancel close
            }

            // No closes without saving.
            return false; // Continue with close
        }
    }
}
