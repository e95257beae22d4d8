using SODA_PLUS_MAIN.Contracts;
using SODA_PLUS_MAIN.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// Remembers the last chosen environment key in a JSON file under the user's ApplicationData
    /// folder.
    /// </summary>
    public class EnvironmentService : IEnvironmentService
    {
        private const string SettingsFileName = "environment-settings.json";
        private readonly string _settingsFilePath;

        /// <summary>
        /// Gets the current environment key
        /// </summary>
        public string? CurrentEnvironment { get; private set; }

        /// <summary>
        /// Gets all available environment keys (fetched from configuration)
        /// </summary>
        public IEnumerable<string> AvailableEnvironments
        {
            get
            {
                // Blocks the calling thread until the configuration fetch completes; inactive
                // environments are filtered out and only their keys are returned.
                var envTask = AppConfigService.GetEnvironmentsAsync();
                envTask.Wait();
                return envTask.Result.Where(e => e.IsActive).Select(e => e.Key);
            }
        }

        public EnvironmentService()
        {
            // Store settings in ApplicationData
            var folderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SODA_PLUS"
            );
            
            // Creates the folder up front so later writes to the settings file do not fail on a
            // missing directory; it is a no-op when the folder exists.
            Directory.CreateDirectory(folderPath);
            _settingsFilePath = Path.Combine(folderPath, SettingsFileName);
        }

        /// <summary>
        /// Loads the last selected environment from persistent storage
        /// </summary>
        public void LoadLastEnvironment()
        {
            // With no file, CurrentEnvironment keeps whatever value it already had.
            if (File.Exists(_settingsFilePath))
            {
                try
                {
                    // Unreadable or malformed JSON falls through to the catch and clears the
                    // current environment.
                    var json = File.ReadAllText(_settingsFilePath);
                    var settings = JsonSerializer.Deserialize<EnvironmentSettings>(json);
                    CurrentEnvironment = settings?.LastEnvironment;
                }
                catch
                {
                    // If file is corrupted, start fresh
                    CurrentEnvironment = null;
                }
            }
        }

        /// <summary>
        /// Sets the current environment and persists the choice
        /// </summary>
        /// <param name="environment">Environment key</param>
        public void SetEnvironment(string environment)
        {
            CurrentEnvironment = environment;
            // The in-memory value is set before writing, so it stays changed even if the write
            // throws.
            SaveEnvironment(environment);
        }

        /// <summary>
        /// Saves the environment setting to persistent storage
        /// </summary>
        /// <param name="environment">Environment key</param>
        public void SaveEnvironment(string environment)
        {
            var settings = new EnvironmentSettings { LastEnvironment = environment };
            var json = JsonSerializer.Serialize(settings);
            // Overwrites the whole file each time; only the last environment is kept.
            File.WriteAllText(_settingsFilePath, json);
        }

        /// <summary>
        /// Asynchronously gets the environment configuration for the current environment
        /// </summary>
        public async Task<EnvironmentConfig?> GetCurrentEnvironmentConfigAsync()
        {
            // Both null and empty keys count as no environment selected.
            if (string.IsNullOrEmpty(CurrentEnvironment))
                return null;
            
            return await AppConfigService.GetEnvironmentAsync(CurrentEnvironment);
        }

        private class EnvironmentSettings
        {
            public string? LastEnvironment { get; set; }
        }
    }
}
