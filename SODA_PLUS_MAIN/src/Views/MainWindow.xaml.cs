/*
 * Runs the main window. After an environment is chosen, it lists that environment's active servers
 * and loads the objects of a typed database on the chosen server. Choosing an object goes through
 * the navigation service's ObjectSelected event into OpenSelectedObjectAsync, which uses the
 * server and database listed last. Each analysis tab raises events that open further analysis
 * tabs, a full dependency window, an AI review tab or a chart, all using that tab's connection
 * string. Connection strings come only from BuildConnectionString.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using SODA_PLUS_AI_REVIEW.Controls;
using SODA_PLUS_AI_REVIEW.Models;
using SODA_PLUS_AI_REVIEW.Services;
using SODA_PLUS_CHARTING;
using SODA_PLUS_CHARTING_SHELL;
using SODA_PLUS_DEPENDENCIES.Controls;
using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_DEPENDENCIES.Views;
using SODA_PLUS_MAIN.Models;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS_MAIN.Views;

/// <summary>
/// Lists the current environment's servers and a database's objects on the left, and opens a tab
/// per analysis or AI review on the right.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Reads every object of the database; LoadObjects_Click filters and orders the rows in memory.
    /// </summary>
    private const string ObjectsSql = @"
SELECT s.name, o.name, o.type
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id";

    /// <summary>
    /// The array order is also the list order: procedures first, tables last.
    /// </summary>
    private static readonly string[] ListedTypes = ["Procedure", "View", "Function", "Table"];

    private readonly IConfiguration _configuration;
    private readonly INavigationService _navigation;
    private readonly EnvironmentService _environmentService;
    private readonly IAISessionService _aiSessionService;
    private readonly IAIPromptService _promptService;
    private readonly ChartingShell _chartingShell;

    /// <summary>
    /// The server and database whose objects are listed; an object chosen from the list opens there.
    /// </summary>
    private (ServerConfig Server, string Database)? _listedSource;

    /// <summary>
    /// Passwords typed for servers added in this run, in memory only; used where a server has no
    /// stored password.
    /// </summary>
    private readonly Dictionary<(string DataSource, string? Username), string> _typedPasswords = [];

    public MainWindow(IConfiguration configuration, INavigationService navigation, EnvironmentService environmentService,
        IAISessionService aiSessionService, IAIPromptService promptService, ChartingShell chartingShell)
    {
        InitializeComponent();
        _configuration = configuration;
        _navigation = navigation;
        _environmentService = environmentService;
        _aiSessionService = aiSessionService;
        _promptService = promptService;
        _chartingShell = chartingShell;

        _navigation.StatusChanged += (_, status) => StatusText.Text = status;
        // Objects chosen through the navigation service open here, against the last listed server
        // and database.
        _navigation.ObjectSelected += async (_, selected) => await OpenSelectedObjectAsync(selected);
    }

    /// <summary>
    /// Shows the environment selection; the choice becomes the current environment. False when
    /// cancelled.
    /// </summary>
    public async Task<bool> SelectEnvironmentAsync()
    {
        // The current environment is offered as the remembered choice. At startup this window has
        // not been shown yet, and WPF does not accept an unshown window as owner, so Owner is set
        // only when visible.
        var dialog = new EnvironmentSelectionDialog { RememberedKey = _environmentService.CurrentEnvironment };
        if (IsVisible)
            dialog.Owner = this;
        // Cancelling, or confirming with no selection, leaves the environment and server list as
        // they were.
        if (dialog.ShowDialog() != true || dialog.SelectedEnvironment == null)
            return false;

        _environmentService.SetEnvironment(dialog.SelectedEnvironment.Key);
        await LoadServersAsync();
        return true;
    }

    private async Task LoadServersAsync()
    {
        // When no config is found, the title shows the stored key and the server list is emptied.
        var environment = await _environmentService.GetCurrentEnvironmentConfigAsync();
        Title = $"SODA PLUS - {environment?.DisplayName ?? _environmentService.CurrentEnvironment} - {UserSessionManager.GetDisplayName()}";
        // Only active servers are listed. Loading also drops the listed objects and their source,
        // so objects of the previous environment cannot be opened.
        ServerListBox.ItemsSource = environment?.Servers.Where(s => s.IsActive).ToList();
        ObjectListBox.ItemsSource = null;
        _listedSource = null;
        // Selecting the first server lets Load Objects work without a click on the list.
        if (ServerListBox.Items.Count > 0)
            ServerListBox.SelectedIndex = 0;
    }

    /// <summary>
    /// The one place where a connection string is built from a server's settings.
    /// </summary>
    private string BuildConnectionString(ServerConfig server, string database)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server.DataSource,
            InitialCatalog = database,
            TrustServerCertificate = server.TrustServerCertificate,
            ConnectTimeout = server.ConnectTimeout
        };
        // Any AuthenticationType other than exactly "SqlServer" uses Windows integrated security.
        if (server.AuthenticationType == "SqlServer")
        {
            builder.UserID = server.Username ?? string.Empty;
            // A stored password is always decrypted. Without one, the password typed this run for
            // the same data source and user is used. A server loaded from config with neither gets
            // an empty password.
            builder.Password = string.IsNullOrEmpty(server.EncryptedPassword)
                ? _typedPasswords.GetValueOrDefault((server.DataSource, server.Username), string.Empty)
                : CredentialManager.DecryptPassword(server.EncryptedPassword);
        }
        else
        {
            builder.IntegratedSecurity = true;
        }
        return builder.ConnectionString;
    }

    private async void ChangeEnvironment_Click(object sender, RoutedEventArgs e)
    {
        await SelectEnvironmentAsync();
    }

    private async void AddServer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddServerDialogEnhanced { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null)
            return;

        var environment = await _environmentService.GetCurrentEnvironmentConfigAsync();
        if (environment == null)
        {
            _navigation.UpdateStatus("Choose an environment before adding a server.");
            return;
        }

        environment.Servers.Add(dialog.Result);
        // Kept in memory under (data source, user), the key BuildConnectionString looks up. Adding
        // another server with the same pair overwrites it.
        _typedPasswords[(dialog.Result.DataSource, dialog.Result.Username)] = dialog.PasswordBox.Password;
        // The whole environment is saved and the server list reloaded, which also clears the
        // listed objects.
        await AppConfigService.SaveEnvironmentAsync(environment);
        await LoadServersAsync();
        _navigation.UpdateStatus($"Server {dialog.Result.DataSource} added to {environment.DisplayName}");
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e)
    {
        new UserGuideWindow { Owner = this }.Show();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void LoadObjects_Click(object sender, RoutedEventArgs e)
    {
        // The database name is only trimmed; it is first checked when the connection opens.
        if (ServerListBox.SelectedItem is not ServerConfig server || string.IsNullOrWhiteSpace(DatabaseTextBox.Text))
        {
            _navigation.UpdateStatus("Choose a server and enter a database name.");
            return;
        }

        var database = DatabaseTextBox.Text.Trim();
        try
        {
            _navigation.UpdateStatus($"Loading objects of {server.DataSource}.{database}...");
            var objects = new List<SelectedObject>();
            // The connection is closed before the rows are filtered and bound.
            using (var connection = new SqlConnection(BuildConnectionString(server, database)))
            {
                await connection.OpenAsync();
                using var command = new SqlCommand(ObjectsSql, connection);
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    objects.Add(new SelectedObject
                    {
                        Schema = reader.GetString(0),
                        Name = reader.GetString(1),
                        Type = DependencyAnalyzerViewModel.MapObjectType(reader.GetString(2))
                    });
                }
            }

            // The source is recorded only after a successful load. A failed load therefore keeps
            // both the previous source and the previous list, consistently.
            _listedSource = (server, database);
            // Types outside ListedTypes, such as triggers or sequences, are dropped. The rest is
            // ordered by position in ListedTypes, then by schema, then by name.
            ObjectListBox.ItemsSource = objects
                .Where(o => ListedTypes.Contains(o.Type))
                .OrderBy(o => Array.IndexOf(ListedTypes, o.Type)).ThenBy(o => o.Schema).ThenBy(o => o.Name)
                .ToList();
            _navigation.UpdateStatus($"{ObjectListBox.Items.Count} objects in {server.DataSource}.{database}");
        }
        catch (Exception ex)
        {
            // Connection and read errors appear only in the status bar.
            _navigation.UpdateStatus($"Failed to load objects: {ex.Message}");
        }
    }

    private void ObjectListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no object selected does nothing.
        if (ObjectListBox.SelectedItem is SelectedObject selected)
            _navigation.SelectObject(selected);
    }

    private async Task OpenSelectedObjectAsync(SelectedObject selected)
    {
        // Nothing opens until objects have been listed; the pattern unpacks the nullable tuple.
        if (_listedSource is not var (server, database))
            return;

        await OpenAnalysisTabAsync(new ObjectInfo
        {
            Name = selected.Name,
            Schema = selected.Schema,
            Type = selected.Type,
            FullName = $"{selected.Schema}.{selected.Name}",
            Server = server.DataSource,
            Database = database,
            Environment = _environmentService.CurrentEnvironment ?? string.Empty
        }, BuildConnectionString(server, database));
    }

    /// <summary>
    /// The new tab is selected at once.
    /// </summary>
    private TabItem AddTab(string header, UIElement content)
    {
        var tab = new TabItem { Header = header, Content = content };
        AnalysisTabs.Items.Add(tab);
        AnalysisTabs.SelectedItem = tab;
        return tab;
    }

    /// <summary>
    /// Handlers are attached before the tab is added and initialised, so none raised from
    /// InitializeAsync are missed. Every tab opened from here reuses this connection string.
    /// </summary>
    private async Task OpenAnalysisTabAsync(ObjectInfo objectInfo, string connectionString)
    {
        var analyzer = new DependencyAnalyzerControl();
        analyzer.StatusChanged += (_, status) => _navigation.UpdateStatus(status);
        analyzer.AnalyzeRequested += async (_, other) => await OpenAnalysisTabAsync(other, connectionString);
        analyzer.FullWindowRequested += (_, shown) => new Window
        {
            Title = $"Dependencies - {shown.FullName}",
            Owner = this,
            Width = 900,
            Height = 700,
            Content = new DependencyAnalysisView(connectionString, shown)
        }.Show();
        analyzer.AIReviewRequested += async (_, reviewed) => await OpenAIReviewAsync(reviewed, connectionString);
        analyzer.ChartRequested += async (_, charted) =>
            await ShowChartAsync(analyzer, charted, charted.FullName == objectInfo.FullName, connectionString);

        AddTab(objectInfo.FullName, analyzer);
        await analyzer.InitializeAsync(objectInfo, connectionString);
    }

    /// <summary>
    /// The view model is used only for FetchDetailsAsync, with a node that carries just the
    /// FullName. The result is null when there is no definition.
    /// </summary>
    private static async Task<string?> FetchDefinitionAsync(ObjectInfo objectInfo, string connectionString)
    {
        var viewModel = new DependencyAnalyzerViewModel(connectionString, objectInfo);
        await viewModel.FetchDetailsAsync(new DependencyNode { FullName = objectInfo.FullName });
        return viewModel.Details;
    }

    private async Task OpenAIReviewAsync(ObjectInfo objectInfo, string connectionString)
    {
        try
        {
            var definition = await FetchDefinitionAsync(objectInfo, connectionString);
            // The definition is read before the session is created. When there is none, as for a
            // table, the request carries empty code.
            var session = await _aiSessionService.CreateSessionAsync(objectInfo, connectionString);
            var request = new AIRequest
            {
                ObjectName = objectInfo.FullName,
                ObjectType = objectInfo.Type,
                Code = definition ?? string.Empty,
                Environment = objectInfo.Environment,
                PromptType = AIPromptType.Summary
            };

            var review = new AIReviewControl(_aiSessionService, _promptService);
            await review.InitializeWithSessionAsync(session, request);
            // The tab is added only after the review has initialised, so a failed start adds no
            // tab. CloseRequested removes exactly this tab.
            var tab = AddTab($"AI: {objectInfo.FullName}", review);
            review.CloseRequested += (_, _) => AnalysisTabs.Items.Remove(tab);
        }
        catch (Exception ex)
        {
            _navigation.UpdateStatus($"Failed to start AI review: {ex.Message}");
        }
    }

    /// <summary>
    /// The analyzer's own data serves its own object; another object's dependencies are fetched
    /// at the analyzer's depth. Code with SELECT * gets the AI chart, which expands it.
    /// </summary>
    private async Task ShowChartAsync(DependencyAnalyzerControl analyzer, ObjectInfo objectInfo, bool isAnalyzerObject, string connectionString)
    {
        try
        {
            // The analyzer's loaded data is reused only for its own object, and only when
            // DependencyDataService allows it. Otherwise the data is queried at the analyzer's
            // current depth.
            var rawData = isAnalyzerObject && DependencyDataService.CanReuseAnalyzerData(analyzer)
                ? DependencyDataService.GetDataFromAnalyzer(analyzer)
                : await DependencyDataService.FetchDependencyDataAsync(connectionString, objectInfo.FullName, objectInfo.Server,
                    objectInfo.Database, objectInfo.Type, objectInfo.Environment, analyzer.CurrentDepth);
            var data = DependencyData.FromAnonymousObject(rawData);
            // A null result from FromAnonymousObject shows a status message and no chart.
            if (data == null)
            {
                _navigation.UpdateStatus($"No dependency data for {objectInfo.FullName}");
                return;
            }

            // The owner is set before either chart is shown.
            _chartingShell.SetOwner(this);
            var definition = await FetchDefinitionAsync(objectInfo, connectionString);
            // Matches SELECT, whitespace, then *, as a whole word and in any case. "select  *"
            // matches, "SELECT COUNT(*)" does not, and a SELECT * inside a comment or string
            // literal also matches.
            if (definition != null && Regex.IsMatch(definition, @"\bSELECT\s+\*", RegexOptions.IgnoreCase))
                _chartingShell.ShowAIDependencyChart(objectInfo.FullName, objectInfo.Type, data, _configuration, definition, objectInfo.Environment);
            else
                _chartingShell.ShowDependencyChart(objectInfo.FullName, objectInfo.Type, data);
        }
        catch (Exception ex)
        {
            _navigation.UpdateStatus($"Failed to chart {objectInfo.FullName}: {ex.Message}");
        }
    }
}
