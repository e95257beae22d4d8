/*
 * Copies an EnvironmentConfig into a flat object that the environment selection dialog can bind
 * to. It uses the grey code #9E9E9E when the config has no colour. HasDescription is computed on
 * each read, so a binding can hide empty or whitespace-only descriptions.
 */
using System.Windows;
using SODA_PLUS_MAIN.Models;

namespace SODA_PLUS_MAIN.Views;

/// <summary>
/// Display item for environment in the selection dialog
/// </summary>
public class EnvironmentDisplayItem
{
    public string Key { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsProduction { get; set; }
    public string ColorCode { get; set; } = "#9E9E9E";
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    public EnvironmentDisplayItem(EnvironmentConfig config)
    {
        Key = config.Key;
        DisplayName = config.DisplayName;
        Description = config.Description;
        IsProduction = config.IsProduction;
        ColorCode = config.ColorCode ?? "#9E9E9E";
    }
}
