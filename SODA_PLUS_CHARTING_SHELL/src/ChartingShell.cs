using System;
using System.Windows;
using SODA_PLUS_CHARTING;
using Microsoft.Extensions.Configuration;

namespace SODA_PLUS_CHARTING_SHELL
{
    /// <summary>
    /// Shell component that integrates the dependency chart visualization
    /// with the main SODA Plus application
    /// </summary>
    public class ChartingShell : IChartingShell
    {
        /// <summary>
        /// Stays null until SetOwner is called; chart windows are then created with a null owner.
        /// </summary>
        private Window? _owner;

        /// <summary>
        /// Sets the parent window for chart windows (for proper modal behavior)
        /// </summary>
        public void SetOwner(Window owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Shows a dependency chart for the specified object
        /// </summary>
        public void ShowDependencyChart(string objectName, string objectType, DependencyData dependencyData)
        {
            // Any exception from building or showing the window ends up in a message box and is
            // not rethrown, so callers never see a failure.
            try
            {
                var chartWindow = new ChartWindow(objectName, objectType, dependencyData, _owner);
                // Show is non-modal, so this returns at once and several chart windows can be open
                // together.
                chartWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening chart window: {ex.Message}", "Chart Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows an AI-mapped chart for SELECT * expansion
        /// </summary>
        public void ShowAIDependencyChart(string objectName, string objectType, DependencyData dependencyData,
            IConfiguration config, string sqlCode, string environment)
        {
            try
            {
                // This differs from ShowDependencyChart only in passing the configuration, SQL
                // text, environment and ChartMode.DependencyAI. The method is not on IChartingShell,
                // so callers need the concrete class.
                var chartWindow = new ChartWindow(objectName, objectType, dependencyData, _owner,
                    config, sqlCode, environment, ChartMode.DependencyAI);
                chartWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening AI chart window: {ex.Message}", "AI Chart Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Placeholder for future flow diagram feature
        /// </summary>
        public void ShowFlowDiagram(string[] objectNames, string title = "Object Flow Diagram")
        {
            // A null objectNames array fails the same way in the catch below. The title parameter
            // is never used.
            try
            {
                // Placeholder for future flow diagram implementation
                MessageBox.Show($"Flow diagram feature coming soon!\n\nWould show flow for {objectNames.Length} objects.", 
                    "Flow Diagram", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening flow diagram: {ex.Message}", "Flow Diagram Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Placeholder for architecture diagram feature
        /// </summary>
        public void ShowArchitectureDiagram(string objectName, System.Collections.Generic.List<string> layers)
        {
            // A null layers list throws on Count and lands in the catch below, so the user sees an
            // error box and not a crash.
            try
            {
                // Placeholder for future architecture diagram implementation
                MessageBox.Show($"Architecture diagram feature coming soon!\n\nWould show {layers.Count} layers for {objectName}.", 
                    "Architecture Diagram", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening architecture diagram: {ex.Message}", "Architecture Diagram Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Interface for the charting shell
    /// </summary>
    public interface IChartingShell
    {
        void ShowDependencyChart(string objectName, string objectType, DependencyData dependencyData);
        /// <summary>
        /// The default title here is what callers using the interface get, independent of the
        /// default on ChartingShell's own method, so the two must be kept equal by hand.
        /// </summary>
        void ShowFlowDiagram(string[] objectNames, string title = "Object Flow Diagram");
        void ShowArchitectureDiagram(string objectName, System.Collections.Generic.List<string> layers);
    }
}
