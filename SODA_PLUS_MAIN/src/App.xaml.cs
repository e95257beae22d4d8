/*
 * Starts the WPF application. It reads appsettings.json, awaits
 * AppConfigService.MigrateLegacyServersAsync with that configuration, and registers the services
 * in a container. It then shows the main window only after a login (when no valid session exists)
 * and an environment choice. Shutdown stays explicit until the main window is shown; from then on,
 * closing that window ends the program. OnExit disposes the container.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SODA_PLUS_AI_REVIEW.Services;
using SODA_PLUS_CHARTING_SHELL;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_MAIN.Services;
using SODA_PLUS_MAIN.Views;

namespace SODA_PLUS_MAIN
{
    /// <summary>
    /// Creates the services, asks for a login when there is no valid session and for the
    /// environment, then runs until the main window closes.
    /// </summary>
    public partial class App : Application
    {
        private ServiceProvider? _services;

        /// <summary>
        /// As async void, any exception after the first await is not returned to a caller and goes
        /// to the dispatcher instead.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The login and environment dialogs close before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();
            await AppConfigService.MigrateLegacyServersAsync(config);

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(config);
            services.AddLogging();
            // AddHttpClient registers the client as a transient service that is given an
            // HttpClient from the client factory.
            services.AddHttpClient<ISodaPlusApiClient, SodaPlusApiClient>();
            services.AddSingleton<IAIConfigurationService, AIConfigurationService>();
            services.AddSingleton<IAIPromptService, AIPromptService>();
            services.AddSingleton<IAIResponseParser, AIResponseParser>();
            services.AddSingleton<IAISessionService, AISessionService>();
            services.AddHttpClient<IGrokAPIService, GrokAPIService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<EnvironmentService>();
            services.AddSingleton<ChartingShell>();
            // A singleton, so the same window instance is first asked for an environment and then
            // shown.
            services.AddSingleton<MainWindow>();
            _services = services.BuildServiceProvider();

            // Cancelling or failing the login shuts the program down before any environment is
            // asked for.
            if (!UserSessionManager.HasValidSession()
                && new UserLoginDialog(_services.GetRequiredService<ISodaPlusApiClient>()).ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            // Loading the last environment first lets the selection dialog offer it as the
            // remembered choice.
            _services.GetRequiredService<EnvironmentService>().LoadLastEnvironment();
            var mainWindow = _services.GetRequiredService<MainWindow>();
            if (!await mainWindow.SelectEnvironmentAsync())
            {
                Shutdown();
                return;
            }

            MainWindow = mainWindow;
            // Switching the mode only now means that closing the dialogs above did not end the
            // program.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the provider also disposes the disposable singletons it created.
            _services?.Dispose();
            base.OnExit(e);
        }
    }
}
