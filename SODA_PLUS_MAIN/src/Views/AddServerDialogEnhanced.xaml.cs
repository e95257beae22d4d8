/*
 * Collects SQL Server connection details from the dialog's controls, can test them live, and on OK
 * turns them into a ServerConfig exposed through Result. A test opens a connection and queries the
 * server name, version and edition. The constructor hooks change events on the server name,
 * username and password so that any edit clears the passed-test flag. OK asks for confirmation
 * whenever that flag is clear. BuildConnectionString serves only the test; OK builds the config on
 * its own, so the two treat the timeout text differently.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SODA_PLUS_MAIN.Models;
using Microsoft.Data.SqlClient;
using System.Data;

namespace SODA_PLUS_MAIN.Views;

public partial class AddServerDialogEnhanced : Window
{
    /// <summary>
    /// Set true only by a test that returned a row; any failed test resets it, and so does editing
    /// the server name, authentication type or credentials afterwards.
    /// </summary>
    private bool _testConnectionPassed = false;

    /// <summary>
    /// Stays null on Cancel or on any failed validation, and is set just before DialogResult
    /// becomes true, so callers read it after ShowDialog returns true.
    /// </summary>
    public ServerConfig? Result { get; private set; }

    public AddServerDialogEnhanced()
    {
        InitializeComponent();
        LoadCommonServers();
        // An editable ComboBox has no TextChanged CLR event, so the routed
        // TextBoxBase.TextChangedEvent is caught as it bubbles up from the combo box's inner text
        // box.
        ServerNameComboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => _testConnectionPassed = false));
        UsernameTextBox.TextChanged += (s, e) => _testConnectionPassed = false;
        PasswordBox.PasswordChanged += (s, e) => _testConnectionPassed = false;
    }

    private void LoadCommonServers()
    {
        // Add common SQL Server instances
        ServerNameComboBox.Items.Add("localhost");
        // The backslash is escaped, so the item reads .\SQLEXPRESS, a named instance on the local
        // machine.
        ServerNameComboBox.Items.Add(".\\SQLEXPRESS");
        ServerNameComboBox.Items.Add("(localdb)\\MSSQLLocalDB");
    }

    /// <summary>
    /// The null checks matter because this handler can fire while InitializeComponent is still
    /// applying XAML, before the later named controls have been assigned.
    /// </summary>
    private void AuthType_Changed(object sender, RoutedEventArgs e)
    {
        _testConnectionPassed = false;
        if (SqlAuthPanel != null && SqlAuthRadio != null && UsernameTextBox != null)
        {
            // A null IsChecked counts as unchecked, so the credentials panel is disabled.
            SqlAuthPanel.IsEnabled = SqlAuthRadio.IsChecked ?? false;

            if (SqlAuthRadio.IsChecked == true)
            {
                UsernameTextBox.Focus();
            }
        }
    }

    /// <summary>
    /// Repeats OK_Click's input checks so that a test never runs with empty SQL credentials.
    /// </summary>
    private void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(ServerNameComboBox.Text))
        {
            MessageBox.Show("Please enter a server name.", "Test Connection",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
            ServerNameComboBox.Focus();
            return;
        }

        if (SqlAuthRadio.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                MessageBox.Show("Please enter a username for SQL Server authentication.", "Test Connection",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                UsernameTextBox.Focus();
                return;
            }

            // A password made only of whitespace is rejected as if it were empty.
            if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                MessageBox.Show("Please enter a password for SQL Server authentication.", "Test Connection",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordBox.Focus();
                return;
            }
        }

        try
        {
            // Build connection string
            var connectionString = BuildConnectionString();

            // Test connection
            using (var connection = new SqlConnection(connectionString))
            {
                // A wrong server name or login throws SqlException here, which the first catch
                // below handles.
                connection.Open();

                // Get server information
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT @@SERVERNAME, @@VERSION, SERVERPROPERTY('Edition') AS Edition";
                    command.CommandType = CommandType.Text;

                    using (var reader = command.ExecuteReader())
                    {
                        // If the query returns no row, no message is shown and the flag keeps its
                        // earlier value.
                        if (reader.Read())
                        {
                            string serverName = reader.GetString(0);
                            string version = reader.GetString(1);
                            // The edition column is a sql_variant, so it is read untyped and
                            // turned into text.
                            string edition = reader.GetValue(2)?.ToString() ?? "Unknown";

                            // Take the first line of the version string
                            var versionParts = version.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                            string firstLine = versionParts.Length > 0 ? versionParts[0] : version;

                            MessageBox.Show(
                                $"✅ Connection successful!\n\n" +
                                $"Server: {serverName}\n" +
                                $"Version: {firstLine}\n" +
                                $"Edition: {edition}",
                                "Test Connection - Success",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            // The flag is set only after the success message is dismissed, and
                            // only on this path.
                            _testConnectionPassed = true;
                        }
                    }
                }
            }
        }
        catch (SqlException ex)
        {
            MessageBox.Show(
                $"❌ Connection failed!\n\n" +
                $"Error: {ex.Message}\n\n" +
                $"Number: {ex.Number}\n\n" +
                "Common issues:\n" +
                "• Server name is incorrect\n" +
                "• SQL Server is not running\n" +
                "• Firewall is blocking the connection\n" +
                "• Invalid credentials (SQL Auth)\n" +
                "• TCP/IP is not enabled on the server",
                "Test Connection - Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            _testConnectionPassed = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"❌ Unexpected error:\n\n{ex.Message}",
                "Test Connection - Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            _testConnectionPassed = false;
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(ServerNameComboBox.Text))
        {
            MessageBox.Show("Please enter a server name.", "Validation Error",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
            ServerNameComboBox.Focus();
            return;
        }

        if (SqlAuthRadio.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                MessageBox.Show("Please enter a username for SQL Server authentication.", "Validation Error",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                MessageBox.Show("Please enter a password for SQL Server authentication.", "Validation Error",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordBox.Focus();
                return;
            }
        }

        // Ask if user wants to test connection first (optional warning)
        if (!_testConnectionPassed)
        {
            // This prompt also runs after a test that failed, because a failed test clears the
            // flag too.
            var result = MessageBox.Show(
                "Connection has not been tested.\n\nIt's recommended to test the connection before adding the server.\n\nAdd server without testing?",
                "Connection Not Tested",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes runs the test and returns, so the dialog stays open. The
            // user must press OK again, and a successful test skips this prompt on that second
            // press.
            if (result != MessageBoxResult.Yes)
            {
                TestConnection_Click(sender, e);
                return;
            }
        }

        // Parse timeout
        if (!int.TryParse(TimeoutTextBox.Text, out int timeout) || timeout <= 0)
        {
            MessageBox.Show("Please enter a valid connection timeout (positive integer).", "Validation Error",
                          MessageBoxButton.OK, MessageBoxImage.Warning);
            TimeoutTextBox.Focus();
            return;
        }

        // Create server config
        var server = new ServerConfig
        {
            DataSource = ServerNameComboBox.Text.Trim(),
            AuthenticationType = WindowsAuthRadio.IsChecked == true ? "Windows" : "SqlServer",
            TrustServerCertificate = TrustCertificateCheckBox.IsChecked ?? false,
            ConnectTimeout = timeout,
            IsActive = true
        };
        // AuthenticationType becomes "Windows" only when that radio is checked and "SqlServer"
        // otherwise. The plain password never goes into the config, only its encrypted form below.
        Result = server;

        // Set SQL Auth credentials if applicable
        if (SqlAuthRadio.IsChecked == true)
        {
            Result.Username = UsernameTextBox.Text.Trim();

            // Only encrypt password if "Remember password" is checked
            if (RememberPasswordCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                try
                {
                    Result.EncryptedPassword = CredentialManager.EncryptPassword(PasswordBox.Password);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Failed to encrypt password:\n\n{ex.Message}\n\nPassword will not be saved.",
                        "Encryption Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // An encryption failure does not stop the dialog; it still closes with true
                    // and a config that holds no password.
                    Result.EncryptedPassword = null;
                }
            }
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Result is not touched, so it stays null for the caller.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Reads the current control values, so a test always uses what is on screen and never the
    /// Result config.
    /// </summary>
    private string BuildConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ServerNameComboBox.Text.Trim(),
            TrustServerCertificate = TrustCertificateCheckBox.IsChecked ?? false
        };

        // Add timeout
        if (int.TryParse(TimeoutTextBox.Text, out int timeout))
        {
            builder.ConnectTimeout = timeout;
        }
        else
        {
            // Text that fails to parse falls back to 30 seconds here, whereas OK_Click rejects it.
            // Parsed values of zero or below are passed through unchanged.
            builder.ConnectTimeout = 30;
        }

        // Add authentication
        if (WindowsAuthRadio.IsChecked == true)
        {
            builder.IntegratedSecurity = true;
        }
        else if (SqlAuthRadio.IsChecked == true)
        {
            // If neither radio is checked, no authentication keys are set at all.
            builder.IntegratedSecurity = false;
            builder.UserID = UsernameTextBox.Text.Trim();
            builder.Password = PasswordBox.Password;
        }

        return builder.ConnectionString;
    }
}
