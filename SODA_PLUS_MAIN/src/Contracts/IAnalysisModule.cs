using System.Threading.Tasks;
using System.Windows.Controls;
using SODA_PLUS_MAIN.Models;

namespace SODA_PLUS_MAIN.Contracts
{
    /// <summary>
    /// Represents an analysis module that can be displayed in the right view
    /// </summary>
    public interface IAnalysisModule
    {
        /// <summary>
        /// Module identifier (e.g., "ssis_explorer", "view_explorer")
        /// </summary>
        string ModuleName { get; }

        /// <summary>
        /// Display name shown in menus and tabs
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Menu path in format "Category ? Module Name" (e.g., "Explorer ? SSIS Explorer")
        /// </summary>
        string MenuPath { get; }

        /// <summary>
        /// Create the user control (view) for this module
        /// </summary>
        UserControl CreateView();

        /// <summary>
        /// Initialize the module with the currently selected object
        /// </summary>
        /// <param name="selectedObject">The object selected in the left view</param>
        Task InitializeAsync(SelectedObject selectedObject);

        /// <summary>
        /// Cleanup resources when module is unloaded
        /// </summary>
        void Cleanup();
    }
}
