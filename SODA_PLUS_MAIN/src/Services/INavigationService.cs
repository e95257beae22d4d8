using System;
using SODA_PLUS_MAIN.Models;

namespace SODA_PLUS_MAIN.Services
{
    /// <summary>
    /// Service responsible for managing navigation and state between LeftView and RightView
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// Raised when an object is selected in LeftView
        /// </summary>
        event EventHandler<SelectedObject>? ObjectSelected;

        /// <summary>
        /// Raised when status message changes
        /// </summary>
        event EventHandler<string>? StatusChanged;

        /// <summary>
        /// Raised when a message is added to the message view
        /// </summary>
        event EventHandler<(string message, bool isError)>? MessageAdded;

        /// <summary>
        /// Select an object and make it current in RightView
        /// </summary>
        void SelectObject(SelectedObject selectedObject);

        /// <summary>
        /// Update status bar
        /// </summary>
        void UpdateStatus(string status);

        /// <summary>
        /// Add a message to the message view
        /// </summary>
        void AddMessage(string message, bool isError = false);

        /// <summary>
        /// Clear all messages
        /// </summary>
        void ClearMessages();
    }
}
