/*
 * Runs a modal window with a login tab and a register tab that share one primary button, and the
 * selected tab index decides both the button label and which flow a click starts. Both flows trim
 * and check the form fields locally, lock the window through SetBusy, await the injected client,
 * and sort failures by searching the exception message for fixed phrases. A successful login keeps
 * the response, awaits the session save, refreshes UserSessionManager and reads the key and token
 * back through it. It then shows masked values and closes with a true DialogResult after two
 * seconds. Registration never closes the window and leaves the email in the login box for the next
 * step.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SODA_PLUS_MAIN.Models.ApiClient;
using SODA_PLUS_MAIN.Services;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS_MAIN.Views
{
    public partial class UserLoginDialog : Window
    {
        /// <summary>
        /// Set once in the constructor, where a null argument throws, so every later call can use
        /// it without a null check.
        /// </summary>
        private readonly ISodaPlusApiClient _apiClient;
        /// <summary>
        /// Only LoginAsync assigns this, right after the client returns and before the session save
        /// and read-back checks run.
        /// </summary>
        private UserLoginResponse? _userResponse;

        /// <summary>
        /// Read by the caller after the window closes; it stays null when the window was cancelled
        /// before any login call returned.
        /// </summary>
        public UserLoginResponse? UserResponse => _userResponse;

        public UserLoginDialog(ISodaPlusApiClient apiClient)
        {
            InitializeComponent();
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));

            // Initialize UI state
            TabControl.SelectedIndex = 0; // Start with Login tab
            // Called directly because SelectedIndex is set before the SelectionChanged handler is
            // attached, so the handler does not set the first label.
            UpdatePrimaryButton();

            // Wire up tab change event
            TabControl.SelectionChanged += TabControl_SelectionChanged;
        }

        /// <summary>
        /// Hides any message left from the other tab, so a registration error does not stay visible
        /// on the login tab.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePrimaryButton();
            StatusMessageBorder.Visibility = Visibility.Collapsed;
        }

        private void UpdatePrimaryButton()
        {
            // Index 0 is the login tab and every other index is treated as register.
            if (TabControl.SelectedIndex == 0)
            {
                // Login tab
                PrimaryButton.Content = "🔑 Login";
            }
            else
            {
                // Register tab
                PrimaryButton.Content = "📝 Register";
            }
        }

        /// <summary>
        /// The tab index is read at click time, and SetBusy disables the button and the tab strip
        /// while a call runs, so one click sends one request.
        /// </summary>
        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (TabControl.SelectedIndex == 0)
            {
                // Login
                await LoginAsync();
            }
            else
            {
                // Register
                await RegisterAsync();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The false DialogResult is what ShowDialog returns to the caller.
            DialogResult = false;
            Close();
        }

        private async Task LoginAsync()
        {
            try
            {
                var email = LoginEmailTextBox.Text.Trim();

                // Validate email
                if (string.IsNullOrWhiteSpace(email))
                {
                    ShowError("Please enter your email address.");
                    LoginEmailTextBox.Focus();
                    return;
                }

                if (!IsValidEmail(email))
                {
                    ShowError("Please enter a valid email address.");
                    LoginEmailTextBox.Focus();
                    return;
                }

                // Locks the form before the network call; each catch below unlocks it, while the
                // success path closes the window instead.
                SetBusy(true, "Logging in and validating Grok API key...");

                // Call login API
                _userResponse = await _apiClient.LoginAsync(email);

                // ✅ SAVE SESSION TO ROAMING USER DIRECTORY
                await UserSessionService.SaveSessionAsync(_userResponse);
                
                // Refresh session in dependencies library
                UserSessionManager.RefreshSession();

                // ⚠️ Verify session was saved before closing
                var verifyApiKey = UserSessionManager.GetApiKey();
                var verifySessionToken = UserSessionManager.GetSessionToken();
                // This path is used only to report whether the file exists in the warning text
                // below.
                var sessionFile = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SODA_PLUS",
                    "user_session.dat"
                );
                
                // Both values are read back through UserSessionManager rather than taken from the
                // response, so the check covers what later code will read, not what the server
                // sent.
                if (string.IsNullOrEmpty(verifyApiKey) || string.IsNullOrEmpty(verifySessionToken))
                {
                    MessageBox.Show(
                        $"⚠️ WARNING: Login succeeded but session cache is incomplete!\n\n" +
                        $"This is a bug. Please report this issue.\n\n" +
                        $"Session file exists: {System.IO.File.Exists(sessionFile)}\n" +
                        $"API Key in response: {(_userResponse.ApiKey?.Length > 0 ? "YES" : "NO")}\n" +
                        $"Session Token in response: {(_userResponse.SessionToken?.Length > 0 ? "YES" : "NO")}",
                        "Session Cache Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }

                // MaskApiKey handles null or short values, so a missing token shows as *** instead
                // of throwing.
                ShowSuccess(
                    $"✅ Welcome back, {_userResponse.DisplayName}!\n" +
                    $"API Key: {MaskApiKey(_userResponse.ApiKey)}\n" +
                    $"Session: {MaskApiKey(_userResponse.SessionToken)}\n" +
                    $"Usage: {_userResponse.UsageThisMonth}/{_userResponse.MonthlyLimit} this month\n\n" +
                    "🔒 Secure session established!"
                );

                // Auto-close after 2 seconds
                await Task.Delay(2000);
                // Reached only after the delay; a true DialogResult tells the caller that
                // UserResponse holds the logged-in user.
                DialogResult = true;
                Close();
            }
            catch (InvalidOperationException ex)
            {
                SetBusy(false);

                // Cases are told apart only by substrings of the message, so any other wording
                // falls through to the generic text with the raw message.
                if (ex.Message.Contains("not found"))
                {
                    ShowError("❌ User not found. Please register first using the Register tab.");
                }
                else if (ex.Message.Contains("disabled"))
                {
                    ShowError("❌ Your account has been disabled. Please contact support.");
                }
                else
                {
                    ShowError($"❌ Login failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Any exception other than InvalidOperationException lands here, and its raw
                // message is shown.
                SetBusy(false);
                ShowError($"❌ An error occurred during login: {ex.Message}");
            }
        }

        private async Task RegisterAsync()
        {
            try
            {
                var email = RegisterEmailTextBox.Text.Trim();
                var displayName = DisplayNameTextBox.Text.Trim();
                var company = CompanyTextBox.Text.Trim();

                // Validate inputs
                if (string.IsNullOrWhiteSpace(email))
                {
                    ShowError("Please enter your email address.");
                    RegisterEmailTextBox.Focus();
                    return;
                }

                if (!IsValidEmail(email))
                {
                    ShowError("Please enter a valid email address.");
                    RegisterEmailTextBox.Focus();
                    return;
                }

                // Display name is required, while company is optional and not checked at all.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    ShowError("Please enter your display name.");
                    DisplayNameTextBox.Focus();
                    return;
                }

                // An empty company box is sent as null rather than an empty string, and this
                // window always sends the SANDBOX environment.
                SetBusy(true, "Registering new account...");

                // Call register API
                await _apiClient.RegisterAsync(
                    email: email,
                    displayName: displayName,
                    company: string.IsNullOrWhiteSpace(company) ? null : company,
                    environment: "SANDBOX" // Default server
                );

                // Unlocked here because registration, unlike login, leaves the window open.
                SetBusy(false);

                // SUCCESS: Show message and switch to login tab
                ShowSuccess($"✅ Registration successful!\n" +
                           $"Welcome, {displayName}!\n\n" +
                           $"⚠️ Please switch to the Login tab and login to complete the process.");

                // Pre-fill login email for convenience
                LoginEmailTextBox.Text = email;
            }
            catch (InvalidOperationException ex)
            {
                SetBusy(false);

                // The email is read from the box again because the trimmed local from the try
                // block is out of scope here.
                var emailForRetry = RegisterEmailTextBox.Text.Trim();
                if (ex.Message.Contains("already exists"))
                {
                    // Changing SelectedIndex fires TabControl_SelectionChanged, which hides the
                    // status border and relabels the button, so ShowError has to come after this
                    // line or its message would be hidden at once.
                    TabControl.SelectedIndex = 0; // Switch to login tab
                    ShowError("❌ This email is already registered. Please use the Login tab.");
                    
                    // Pre-fill login email
                    LoginEmailTextBox.Text = emailForRetry;
                }
                else if (ex.Message.Contains("No API keys available"))
                {
                    ShowError("❌ Registration is currently unavailable. All API keys are assigned.\n" +
                             "Please contact support or try again later.");
                }
                else
                {
                    ShowError($"❌ Registration failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                SetBusy(false);
                ShowError($"❌ An error occurred during registration: {ex.Message}");
            }
        }

        private void SetBusy(bool isBusy, string message = "Processing...")
        {
            ProgressPanel.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            ProgressText.Text = message;
            PrimaryButton.IsEnabled = !isBusy;
            CancelButton.IsEnabled = !isBusy;
            TabControl.IsEnabled = !isBusy;
        }

        private void ShowError(string message)
        {
            // The background colour is the only difference between error and success, since both
            // methods reuse the same border and text block.
            StatusMessageBorder.Background = new SolidColorBrush(Color.FromRgb(139, 0, 0)); // Red
            StatusMessageText.Text = message;
            StatusMessageBorder.Visibility = Visibility.Visible;
        }

        private void ShowSuccess(string message)
        {
            StatusMessageBorder.Background = new SolidColorBrush(Color.FromRgb(0, 100, 0)); // Dark Green
            StatusMessageText.Text = message;
            StatusMessageBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Validates email format.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Masks API key for display (shows first 8 and last 4 characters).
        /// </summary>
        private string MaskApiKey(string apiKey)
        {
            // Values shorter than 12 characters would let the 8-character head and the 4-character
            // tail overlap, so they are hidden fully; for example, a 20-character key shows
            // characters 0 to 7, then '...', then characters 16 to 19.
            if (string.IsNullOrEmpty(apiKey) || apiKey.Length < 12)
                return "***";

            return apiKey[..8] + "..." + apiKey[^4..];
        }
    }
}
