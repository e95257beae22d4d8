/*
 * Lets the user pick one active environment from the configured list, or add and remove
 * environments, before the dialog closes with a result. LoadEnvironmentsAsync runs when the window
 * loads and again after each add or remove. It refills _environments with every configured
 * environment and shows only the active ones as display items. The list selection enables the
 * Select and Remove buttons. The Select path, also reached by double-click, maps the chosen item
 * back to its full config by key, and the caller reads SelectedEnvironment only after ShowDialog
 * returns true.
 */
using System.Windows;
using SODA_PLUS_MAIN.Models;
using SODA_PLUS_MAIN.Services;

namespace SODA_PLUS_MAIN.Views;

public partial class EnvironmentSelectionDialog : Window
{
    public EnvironmentConfig? SelectedEnvironment { get; private set; }
    /// <summary>
    /// The remembered environment key, selected when the list holds it.
    /// </summary>
    public string? RememberedKey { get; init; }
    private List<EnvironmentConfig> _environments = [];

    public EnvironmentSelectionDialog()
    {
        InitializeComponent();
        // LoadEnvironmentsAsync catches its own exceptions, so this async handler does not let
        // errors escape.
        Loaded += async (s, e) => await LoadEnvironmentsAsync();
    }

    private async Task LoadEnvironmentsAsync()
    {
        try
        {
            // Keeps every environment, inactive ones too; the duplicate check, the
            // last-environment count and the Select lookup all read this list, not the displayed
            // one.
            _environments = await AppConfigService.GetEnvironmentsAsync();

            var displayItems = _environments
                .Where(e => e.IsActive)
                .Select(e => new EnvironmentDisplayItem(e))
                .ToList();

            // Below, a FindIndex result of -1 (key absent or RememberedKey null) is lifted to 0 by
            // Math.Max, so the first item is selected instead.
            EnvironmentListBox.ItemsSource = displayItems;

            // Select the remembered environment, else the first
            if (displayItems.Count > 0)
            {
                // Selecting an item raises SelectionChanged, which enables Select and Remove.
                EnvironmentListBox.SelectedIndex = Math.Max(0, displayItems.FindIndex(x =>
                    x.Key.Equals(RememberedKey, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                MessageBox.Show("No environments configured.\n\n" +
                    "Click 'Add Environment' to create your first environment.",
                    "No Environments",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // If loading throws, _environments and the list keep whatever they held before.
            MessageBox.Show($"Error loading environments:\n\n{ex.Message}",
                "Load Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void EnvironmentListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var hasSelection = EnvironmentListBox.SelectedItem != null;
        // Select and Remove are usable only while an item is selected.
        SelectButton.IsEnabled = hasSelection;
        RemoveEnvironmentButton.IsEnabled = hasSelection;
    }

    private async void AddEnvironment_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddEnvironmentDialog
        {
            Owner = this
        };

        // Nothing happens unless the add dialog was accepted and produced a result.
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            var newEnv = dialog.Result;

            // Check for duplicate key
            if (_environments.Any(x => x.Key.Equals(newEnv.Key, StringComparison.OrdinalIgnoreCase)))
            {
                // The key is checked against all environments, inactive ones included, ignoring
                // case, so "dev" is rejected when "DEV" exists.
                MessageBox.Show($"An environment with key '{newEnv.Key}' already exists.",
                    "Duplicate Environment",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // If saving throws, the reload and reselection are skipped and the error is shown
                // below.
                await AppConfigService.SaveEnvironmentAsync(newEnv);
                // The reload replaces ItemsSource with new display item objects, so the new item
                // must be found again in that list before it can be selected.
                await LoadEnvironmentsAsync();

                // Select the newly added environment
                var newItem = ((List<EnvironmentDisplayItem>)EnvironmentListBox.ItemsSource)
                    .FirstOrDefault(x => x.Key.Equals(newEnv.Key, StringComparison.OrdinalIgnoreCase));

                // An inactive new environment is not listed; the remembered or first item then
                // stays selected.
                if (newItem != null)
                {
                    EnvironmentListBox.SelectedItem = newItem;
                }

                MessageBox.Show($"Environment '{newEnv.DisplayName}' created successfully.\n\n" +
                    "You can now add servers to this environment after starting the application.",
                    "Environment Created",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save environment:\n\n{ex.Message}",
                    "Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private async void RemoveEnvironment_Click(object sender, RoutedEventArgs e)
    {
        if (EnvironmentListBox.SelectedItem is not EnvironmentDisplayItem selectedItem)
            return;

        // Prevent removing the last environment
        if (_environments.Count(x => x.IsActive) <= 1)
        {
            // Only active environments are counted; with one active environment and any number of
            // inactive ones, removal is refused.
            MessageBox.Show(
                "Cannot remove the last environment.\n\nAt least one environment must be configured.",
                "Cannot Remove",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to remove environment '{selectedItem.DisplayName}'?\n\n" +
            "This will also remove all server configurations for this environment.\n\n" +
            "This action cannot be undone.",
            "Confirm Remove",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // selectedItem was captured before the reload, so its DisplayName is still
                // available for the message after the list is rebuilt.
                await AppConfigService.DeleteEnvironmentAsync(selectedItem.Key);
                await LoadEnvironmentsAsync();

                MessageBox.Show($"Environment '{selectedItem.DisplayName}' removed successfully.",
                    "Environment Removed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to remove environment:\n\n{ex.Message}",
                    "Remove Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        if (EnvironmentListBox.SelectedItem is not EnvironmentDisplayItem selectedItem)
        {
            MessageBox.Show("Please select an environment to continue.",
                "Environment Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // List items are display wrappers, so the full config is looked up by key in
        // _environments.
        var environment = _environments.FirstOrDefault(s =>
            s.Key.Equals(selectedItem.Key, StringComparison.OrdinalIgnoreCase));

        if (environment == null)
        {
            // Reached if the key has no match in _environments.
            MessageBox.Show("Selected environment not found.",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Confirm production environment selection
        if (environment.IsProduction)
        {
            // Declining leaves the dialog open with the selection unchanged.
            var confirmResult = MessageBox.Show(
                $"⚠️ PRODUCTION ENVIRONMENT SELECTED ⚠️\n\n" +
                "This environment contains LIVE DATA.\n" +
                "All actions will affect the production system.\n\n" +
                "Proceed with PRODUCTION environment?",
                "PRODUCTION WARNING",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmResult != MessageBoxResult.Yes)
                return;
        }

        // SelectedEnvironment is set before DialogResult so it is ready when ShowDialog returns
        // true.
        SelectedEnvironment = environment;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog leaves SelectedEnvironment null.
        DialogResult = false;
        Close();
    }

    private void EnvironmentListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (EnvironmentListBox.SelectedItem != null)
        {
            // Double-click goes through the same path as the Select button, production
            // confirmation included.
            SelectButton_Click(sender, e);
        }
    }
}
