using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SODA_PLUS_DEPENDENCIES.Services;
using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Controls;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// Helper methods for fetching and caching dependency data
    /// </summary>
    public static class DependencyDataService
    {
        /// <summary>
        /// Fetch dependency data directly from DependencyAnalyzerViewModel
        /// </summary>
        public static async Task<object?> FetchDependencyDataAsync(
            string connectionString,
            string objectFullName,
            string server,
            string database,
            string objectType,
            string environment,
            int maxDepth = 5)
        {
            try
            {
                // Only the identity fields are set here; the analyzer view model takes the
                // connection string separately.
                var objectInfo = new ObjectInfo
                {
                    FullName = objectFullName,
                    Server = server,
                    Database = database,
                    Type = objectType,
                    Environment = environment
                };

                var viewModel = new DependencyAnalyzerViewModel(connectionString, objectInfo);
                await viewModel.LoadDependenciesAsync(maxDepth);

                // The anonymous shape (two lists of converted nodes) is what the charting side
                // consumes; any exception from loading returns null instead.
                return new
                {
                    DownstreamDependencies = viewModel.DownstreamDependencies.Select(ConvertNode).ToList(),
                    UpstreamDependencies = viewModel.UpstreamDependencies.Select(ConvertNode).ToList()
                };
            }
            catch (Exception)
            {
                // Silent failure - charting data is optional
                return null;
            }
        }

        /// <summary>
        /// Convert DependencyNode to anonymous object for charting
        /// </summary>
        private static object ConvertNode(DependencyNode node)
        {
            // Safely access potentially null properties
            string schema = node.Schema ?? "dbo";
            // Missing names and types become empty strings so the chart never receives null text
            // fields, while a missing schema falls back to "dbo".
            string name = node.Name ?? string.Empty;
            string type = node.Type ?? string.Empty;
            int level = node.Level;
            
            // Safely handle Children collection
            List<object>? children = null;
            // Recursion follows Children to any depth; a null collection stays null in the output
            // rather than becoming an empty list, so leaves keep Children as null.
            var childrenCollection = node.Children;
            if (childrenCollection != null)
            {
                children = childrenCollection.Select(ConvertNode).ToList();
            }

            return new
            {
                Schema = schema,
                Name = name,
                Type = type,
                Level = level,
                Children = children
            };
        }

        /// <summary>
        /// Check if DependencyAnalyzer has already loaded data for this object
        /// </summary>
        public static bool CanReuseAnalyzerData(DependencyAnalyzerControl analyzer)
        {
            // A null analyzer counts the same as one without data.
            return analyzer?.HasData ?? false;
        }

        /// <summary>
        /// Get data directly from analyzer's GetDependencyDataForCharting method
        /// </summary>
        public static object? GetDataFromAnalyzer(DependencyAnalyzerControl analyzer)
        {
            // Returns null rather than asking the control for data it has not loaded.
            if (analyzer == null || !analyzer.HasData)
                return null;

            return analyzer.GetDependencyDataForCharting();
        }

        /// <summary>
        /// Get charting parameters from analyzer
        /// </summary>
        public static (object? Dependencies, int MaxDepth) GetChartingParametersFromAnalyzer(DependencyAnalyzerControl analyzer)
        {
            // A depth of 0 paired with a null object signals that no charting parameters exist.
            if (analyzer == null || !analyzer.HasData)
                return (null, 0);

            return analyzer.GetChartingParameters();
        }
    }
}
