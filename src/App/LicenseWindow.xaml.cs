/*
 * Activates a license or starts a trial, used as a modal dialog at startup and from the tray menu.
 * The constructor shows the machine hardware ID and, if a stored license is active, its key and
 * status. A key or trial email is sent to LicenseService; on success a License is built from the
 * reply and stored locally, and the dialog closes with DialogResult true. Failures and exceptions
 * are shown in StatusText, and the window stays open for another try.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using Apricot.Core.Models;
using Apricot.Core.Services;

namespace Apricot.App;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Also true when the window opened with an already-active license. Callers check it together
    /// with DialogResult, which is true only after a new activation or trial.
    /// </summary>
    public bool IsActivated { get; private set; }

    public LicenseWindow()
    {
        InitializeComponent();

        HardwareIdBox.Text = LicenseService.GetHardwareId();

        // Check if already activated
        var license = LicenseService.GetStoredLicense();
        if (license != null && license.IsActive)
        {
            LicenseKeyBox.Text = license.LicenseKey;

            if (license.IsTrial)
            {
                // Example: a trial with 3 of 10 questions left shows "3 of 10 questions
                // remaining".
                StatusText.Text = $"✓ Trial active — {license.QuestionsRemaining} of {license.QuestionsTotal} questions remaining";
            }
            else
            {
                StatusText.Text = $"✓ Already activated\nExpires: {license.ExpirationDate?.ToShortDateString() ?? "Never"}";
            }

            StatusText.Foreground = System.Windows.Media.Brushes.Green;
            IsActivated = true;
        }
        else
        {
            StatusText.Text = "Enter your license key to activate Apricot.";
        }
    }

    private void LicenseKeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter reuses the button handler. KeyEventArgs is a RoutedEventArgs, so it can be
            // passed as is.
            ActivateButton_Click(sender, e);
        }
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseKey = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrEmpty(licenseKey))
        {
            StatusText.Text = "❌ Please enter a license key.";
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
            return;
        }

        // The button is disabled while the request runs; the finally block always restores it,
        // even after a successful close.
        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Activating...";
        StatusText.Text = "Contacting license server...";
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;

        try
        {
            var result = await LicenseService.ValidateLicenseAsync(licenseKey);

            if (result.IsValid)
            {
                // Combines the server's result with this machine's hardware ID and the activation
                // time in UTC.
                var license = new License
                {
                    LicenseKey = licenseKey,
                    IsActive = true,
                    ExpirationDate = result.ExpirationDate,
                    HardwareId = LicenseService.GetHardwareId(),
                    ActivatedDate = DateTime.UtcNow,
                    IsTrial = result.IsTrial,
                    QuestionsRemaining = result.QuestionsRemaining,
                    QuestionsTotal = result.QuestionsTotal
                };

                // Stored before DialogResult is set, so the caller sees a saved license once
                // ShowDialog returns.
                LicenseService.StoreLicense(license);

                StatusText.Text = "✓ Activation successful!\n" + result.Message;
                StatusText.Foreground = System.Windows.Media.Brushes.Green;
                IsActivated = true;

                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Text = "❌ " + result.Message;
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"❌ Error: {ex.Message}";
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate";
        }
    }

    private void FreeTrialButton_Click(object sender, RoutedEventArgs e)
    {
        FreeTrialButton.Visibility = System.Windows.Visibility.Collapsed;
        EmailPanel.Visibility = System.Windows.Visibility.Visible;
        EmailBox.Focus();
    }

    private void CancelTrialButton_Click(object sender, RoutedEventArgs e)
    {
        EmailPanel.Visibility = System.Windows.Visibility.Collapsed;
        FreeTrialButton.Visibility = System.Windows.Visibility.Visible;
        EmailBox.Text = "";
        StatusText.Text = "Enter your license key to activate Apricot.";
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;
    }

    private void EmailBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            StartTrialButton_Click(sender, e);
    }

    private async void StartTrialButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Only checks that the email is non-empty and contains '@'; any further validation is left
        // to StartTrialAsync.
        if (string.IsNullOrEmpty(email) || !email.Contains("@"))
        {
            StatusText.Text = "❌ Please enter a valid email address.";
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
            return;
        }

        StartTrialButton.IsEnabled = false;
        StartTrialButton.Content = "Starting trial...";
        StatusText.Text = "Setting up your free trial...";
        StatusText.Foreground = System.Windows.Media.Brushes.Gray;

        try
        {
            var result = await LicenseService.StartTrialAsync(email);

            if (result.Success)
            {
                // Trial licenses take their key from the server and get no ExpirationDate.
                var license = new License
                {
                    LicenseKey = result.TrialKey,
                    IsActive = true,
                    HardwareId = LicenseService.GetHardwareId(),
                    ActivatedDate = DateTime.UtcNow,
                    IsTrial = true,
                    TrialEmail = email,
                    QuestionsRemaining = result.QuestionsRemaining,
                    QuestionsTotal = result.QuestionsTotal
                };

                LicenseService.StoreLicense(license);

                StatusText.Text = $"✓ Trial started! You have {result.QuestionsRemaining} free questions.";
                StatusText.Foreground = System.Windows.Media.Brushes.Green;
                IsActivated = true;

                DialogResult = true;
                Close();
            }
            else
            {
                // Falls back to a generic message when the service returns none.
                StatusText.Text = "❌ " + (result.Message ?? "Could not start trial. Please try again.");
                StatusText.Foreground = System.Windows.Media.Brushes.Red;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"❌ Error: {ex.Message}";
            StatusText.Foreground = System.Windows.Media.Brushes.Red;
        }
        finally
        {
            StartTrialButton.IsEnabled = true;
            StartTrialButton.Content = "Start Free Trial";
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing this way leaves DialogResult unset, so ShowDialog does not return true.
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute true is needed for a URL to open in the default browser; Handled stops
        // further navigation handling of the link.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
