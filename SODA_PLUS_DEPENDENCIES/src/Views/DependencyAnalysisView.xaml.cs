/*
 * Shows dependency analysis for one database object: it checks the connection string and object
 * info, makes a DependencyAnalyzerViewModel from them as the DataContext, and starts its
 * asynchronous dependency load once the control is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

using SODA_PLUS_DEPENDENCIES.Models;
using SODA_PLUS_DEPENDENCIES.Services;

namespace SODA_PLUS_DEPENDENCIES.Views
{
    /// <summary>
    /// Main view for dependency analysis.
    /// </summary>
    public partial class DependencyAnalysisView : UserControl
    {
        public DependencyAnalysisView(string connectionString, ObjectInfo objectInfo)
        {
            // The XAML is built before the checks run, so bad arguments still throw from the
            // constructor after the controls exist.
            InitializeComponent();

            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentException("Connection string cannot be null or empty", nameof(connectionString));

            if (objectInfo == null)
                throw new ArgumentNullException(nameof(objectInfo));

            if (string.IsNullOrEmpty(objectInfo.Name))
                throw new ArgumentException("ObjectInfo.Name cannot be null or empty");

            // Create ViewModel
            var viewModel = new DependencyAnalyzerViewModel(connectionString, objectInfo);
            // This is set before Loaded fires, so bindings see the view model when loading begins.
            DataContext = viewModel;

            // Start the analysis
            Loaded += async (s, e) =>
            {
                // DataContext is read again when the event fires, so the load is skipped if it has
                // been replaced by another type.
                if (DataContext is DependencyAnalyzerViewModel vm)
                {
                    await vm.LoadDependenciesAsync();
                }
            };
        }
    }
}
