/*
 * Collects a new environment's key, display name, description, production flag and color, and
 * checks the required fields in order, refocusing the first bad one. On OK it builds an
 * EnvironmentConfig in Result and closes with DialogResult true, while Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using SODA_PLUS_MAIN.Models;

namespace SODA_PLUS_MAIN.Views;

public partial class AddEnvironmentDialog : Window
{
    /// <summary>
    /// Null until OK passes every check, so callers should read it only after a true dialog result.
    /// </summary>
    public EnvironmentConfig? Result { get; private set; }

    public AddEnvironmentDialog()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyTextBox.Text))
        {
            MessageBox.Show("Please enter an environment key.", "Validation Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            KeyTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(DisplayNameTextBox.Text))
        {
            MessageBox.Show("Please enter a display name.", "Validation Error",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            DisplayNameTextBox.Focus();
            return;
        }

        // The key is trimmed and upper-cased before the pattern check, so input "dev_1 " becomes
        // "DEV_1" and passes.
        var key = KeyTextBox.Text.Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(key, @"^[A-Z0-9_]+$"))
        {
            MessageBox.Show("Environment key must contain only letters, numbers, and underscores.",
                "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            KeyTextBox.Focus();
            return;
        }

        string? colorCode = null;
        // Color comes from the selected item's Tag; no selection or an empty Tag leaves ColorCode
        // null.
        if (ColorComboBox.SelectedItem is ComboBoxItem item)
        {
            colorCode = item.Tag?.ToString();
        }

        // New environments always start active with an empty server list.
        Result = new EnvironmentConfig
        {
            Key = key,
            DisplayName = DisplayNameTextBox.Text.Trim(),
            Description = string.IsNullOrWhiteSpace(DescriptionTextBox.Text) ? null : DescriptionTextBox.Text.Trim(),
            IsProduction = IsProductionCheckBox.IsChecked ?? false,
            ColorCode = string.IsNullOrEmpty(colorCode) ? null : colorCode,
            IsActive = true,
            Servers = new List<ServerConfig>()
        };

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
