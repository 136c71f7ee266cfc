/*
 * Shows the help dialog, which its close button dismisses.
 */
using System.Windows;

namespace Fenster.Views;

public partial class FensterHelpWindow : Window
{
    public FensterHelpWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
