/*
 * Recovers from an expired session: when an operation throws UnauthorizedAccessException with the
 * message "SESSION_INVALID", the handler refreshes UserSessionManager, deletes the stored session,
 * shows a login dialog on the UI thread and reports whether login succeeded. Both
 * ExecuteWithSessionRenewalAsync overloads wrap an operation, run the handler on that exception,
 * then retry the operation once on success or throw InvalidOperationException wrapping the
 * original on failure. Any other exception passes through unchanged.
 */
#nullable enable

using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SODA_PLUS_MAIN.Views;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS_MAIN.Services;

/// <summary>
/// Handles session expiration and re-authentication
/// </summary>
public class SessionExpirationHandler
{
    private readonly IServiceProvider _serviceProvider;

    public SessionExpirationHandler(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Handles session expiration by showing login dialog and recreating session
    /// </summary>
    public async Task<bool> HandleSessionExpiredAsync(UnauthorizedAccessException ex)
    {
        // Only the exact message "SESSION_INVALID" counts as expiry; any other unauthorized error
        // returns false without touching the session or showing any UI.
        if (ex.Message != "SESSION_INVALID")
        {
            return false;
        }

        // Refresh session in UserSessionManager
        UserSessionManager.RefreshSession();

        // Invalidate locally stored session token
        UserSessionService.DeleteSession();

        // Show login dialog
        var loginResult = await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var apiClient = _serviceProvider.GetRequiredService<ISodaPlusApiClient>();
            // Built inside the dispatcher call because the dialog is a WPF window and must be
            // created and shown on the UI thread, owned by the main window.
            var dialog = new UserLoginDialog(apiClient)
            {
                Owner = Application.Current.MainWindow
            };

            return dialog.ShowDialog();
        });

        // ShowDialog returns a nullable bool, so both false and null (closed without a result)
        // take the failure branch.
        if (loginResult == true)
        {
            MessageBox.Show(
                "Your session expired. You have been logged in again.",
                "Session Renewed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }
        else
        {
            MessageBox.Show(
                "Your session expired and re-authentication failed.\n\nPlease restart the application and login again.",
                "Session Expired",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Executes an async operation with automatic session expiration handling
    /// </summary>
    public async Task<T> ExecuteWithSessionRenewalAsync<T>(Func<Task<T>> operation)
    {
        try
        {
            return await operation();
        }
        catch (UnauthorizedAccessException sessionEx) when (sessionEx.Message == "SESSION_INVALID")
        {
            var success = await HandleSessionExpiredAsync(sessionEx);
            if (success)
            {
                // The operation is retried only once; if it throws again, that exception leaves
                // this catch block unhandled.
                return await operation();
            }
            throw new InvalidOperationException("Session expired and could not be renewed", sessionEx);
        }
    }

    /// <summary>
    /// Executes an async void operation with automatic session expiration handling
    /// </summary>
    public async Task ExecuteWithSessionRenewalAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (UnauthorizedAccessException sessionEx) when (sessionEx.Message == "SESSION_INVALID")
        {
            var success = await HandleSessionExpiredAsync(sessionEx);
            if (success)
            {
                await operation();
            }
            else
            {
                // Wraps the original exception so callers can still inspect the "SESSION_INVALID"
                // cause.
                throw new InvalidOperationException("Session expired and could not be renewed", sessionEx);
            }
        }
    }
}
