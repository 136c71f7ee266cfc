/*
 * Runs a modal dialog for editing a fenster's settings through a FensterSettingsViewModel that is
 * built from the given model and bound as the data context. Save checks the name, the accent color
 * and the icon size in that order, and stops at the first failure with a warning. Only when all
 * three pass does it set DialogResult to true. The color button opens a Windows Forms ColorDialog
 * and writes the chosen color back through the view model.
 */
using System.Windows;
using System.Windows.Media;
using Fenster.Models;
using Fenster.ViewModels;
using Forms = System.Windows.Forms;

namespace Fenster.Views;

public partial class FensterSettingsWindow : Window
{
    public FensterSettingsWindow(FensterModel fenster)
    {
        InitializeComponent();
        Settings = new FensterSettingsViewModel(fenster);
        DataContext = Settings;
    }

    public FensterSettingsViewModel Settings { get; }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Settings.Name))
        {
            MessageBox.Show(this, "Fenster name is required.", "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A color counts as valid when BrushConverter parses it without throwing, so "#5C7287"
        // passes.
        if (!TryCreateBrush(Settings.AccentColorHex))
        {
            MessageBox.Show(this, "Accent Color must be a valid WPF color value like #5C7287.", "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The range is inclusive: 24 and 96 are accepted, while 23 and 97 are rejected.
        if (Settings.IconSize < 24 || Settings.IconSize > 96)
        {
            MessageBox.Show(this, "Icon Size must stay between 24 and 96.", "Invalid Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void PickColorButton_Click(object sender, RoutedEventArgs e)
    {
        using var colorDialog = new Forms.ColorDialog
        {
            FullOpen = true,
            AllowFullOpen = true
        };

        // The current color is preselected only when it parses to a solid brush. Otherwise the
        // dialog opens with its default color.
        if (TryCreateBrush(Settings.AccentColorHex)
            && new BrushConverter().ConvertFromString(Settings.AccentColorHex) is SolidColorBrush currentBrush)
        {
            colorDialog.Color = System.Drawing.Color.FromArgb(currentBrush.Color.A, currentBrush.Color.R, currentBrush.Color.G, currentBrush.Color.B);
        }

        if (colorDialog.ShowDialog() != Forms.DialogResult.OK)
        {
            return;
        }

        var selected = colorDialog.Color;
        // Alpha is dropped and only #RRGGBB is stored. For example, R=92, G=114, B=135 becomes
        // #5C7287.
        Settings.SetAccentColor($"#{selected.R:X2}{selected.G:X2}{selected.B:X2}");
    }

    private static bool TryCreateBrush(string value)
    {
        // Any exception thrown while parsing becomes false rather than propagating to the click
        // handlers.
        try
        {
            _ = new BrushConverter().ConvertFromString(value);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
