using SODA_PLUS_MAIN.Models;

namespace SODA_PLUS_MAIN.Services;

/// <summary>
/// Service for handling navigation and object selection events
/// </summary>
public class NavigationService : INavigationService
{
    /// <summary>
    /// Event raised when an object is selected
    /// </summary>
    public event EventHandler<SelectedObject>? ObjectSelected;

    /// <summary>
    /// Event raised when a status update is needed
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Event raised when a message should be displayed
    /// </summary>
    public event EventHandler<(string message, bool isError)>? MessageAdded;

    /// <summary>
    /// Selects an object and notifies all subscribers
    /// </summary>
    public void SelectObject(SelectedObject selectedObject)
    {
        // ObjectSelected handlers run before the status update, so any status they set is then
        // replaced by the "Selected" text.
        ObjectSelected?.Invoke(this, selectedObject);
        UpdateStatus($"Selected: {selectedObject.Type} '{selectedObject.Name}'");
    }

    /// <summary>
    /// Updates the status bar message
    /// </summary>
    public void UpdateStatus(string status)
    {
        // Handlers run synchronously on the caller's thread; with no subscribers the call does
        // nothing.
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Adds a message to be displayed
    /// </summary>
    public void AddMessage(string message, bool isError = false)
    {
        // Messages are informational unless isError is passed as true.
        MessageAdded?.Invoke(this, (message, isError));
    }

    /// <summary>
    /// Clears all messages
    /// </summary>
    public void ClearMessages()
    {
    }
}
