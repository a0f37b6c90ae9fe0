/*
 * Shows the ShowSteps setting in a check box on opening and saves it through ConfigService only on
 * Save; Cancel closes without writing anything.
 */
using System.Windows;
using Apricot.Core.Services;

namespace Apricot.App;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        ShowStepsCheckBox.IsChecked = ConfigService.GetShowSteps();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ConfigService.SetShowSteps(ShowStepsCheckBox.IsChecked == true);
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
