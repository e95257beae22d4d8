namespace SODA_PLUS_CHARTING;

using System.Windows;
using Microsoft.Extensions.Configuration;
using SODA_PLUS_CHARTING.Services;

/// <summary>
/// Shows a dependency chart as Mermaid text
/// </summary>
public partial class ChartWindow : Window
{
    public ChartWindow(string objectName, string objectType, DependencyData dependencyData, Window? owner)
    {
        InitializeComponent();
        if (owner != null)
            Owner = owner;
        Title = $"Dependency Chart - {objectName} ({objectType})";
        ChartText.Text = new ChartGenerationService().GenerateDependencyChart(objectName, objectType, dependencyData);
    }

    /// <summary>
    /// In DependencyAI mode the quick chart and the SQL code go to the AI once the window has loaded
    /// </summary>
    public ChartWindow(string objectName, string objectType, DependencyData dependencyData, Window? owner,
        IConfiguration config, string sqlCode, string environment, ChartMode mode)
        : this(objectName, objectType, dependencyData, owner)
    {
        if (mode != ChartMode.DependencyAI)
            return;

        string quickChart = ChartText.Text;
        ChartText.Text = "Waiting for the AI chart...";
        Loaded += (_, _) => ShowAIChart(config, sqlCode, environment, quickChart);
    }

    private async void ShowAIChart(IConfiguration config, string sqlCode, string environment, string quickChart)
    {
        try
        {
            string? apiKey = await GrokKeyProvider.GetAsync(config, environment);
            if (apiKey == null)
            {
                // GrokKeyProvider has already told the user that the application will close.
                Application.Current.Shutdown();
                return;
            }

            string endpoint, model;
            double temperature;
            try
            {
                endpoint = GrokKeyProvider.GetApiEndpoint(config);
                model = GrokKeyProvider.GetModel(config);
                temperature = GrokKeyProvider.GetTemperature(config);
            }
            catch (InvalidOperationException)
            {
                // The getter has already told the user that the application will close.
                Application.Current.Shutdown();
                return;
            }

            List<(string role, string content)> messages =
            [
                ("system", "Answer only with a Mermaid graph TD that maps the dependencies of the SQL object. " +
                    "Expand every SELECT * into the columns the code uses."),
                ("user", $"SQL code:\n{sqlCode}\n\nDependency chart:\n{quickChart}")
            ];
            ChartText.Text = await ApiService.SendMessageAsync(apiKey, endpoint, messages, model, temperature);
        }
        catch (Exception ex)
        {
            ChartText.Text = $"Error generating AI chart: {ex.Message}";
        }
    }
}
