/*
 * Modal dialog that reports through Result which choice the user made, and the chat window acts on
 * EnteredLicenseKey.
 */
using System.Diagnostics;
using System.Windows;

namespace Apricot.App
{
    public partial class PaywallWindow : Window
    {
        public enum PaywallResult { Dismissed, OpenedSubscribe, EnteredLicenseKey }
        /// <summary>
        /// Defaults to Dismissed, so closing the window any other way reads as dismissed.
        /// </summary>
        public PaywallResult Result { get; private set; } = PaywallResult.Dismissed;

        public PaywallWindow()
        {
            InitializeComponent();
        }

        private void SubscribeButton_Click(object sender, RoutedEventArgs e)
        {
            // The window stays open after the browser launch, so the user can come back and choose
            // the key button.
            Result = PaywallResult.OpenedSubscribe;
            Process.Start(new ProcessStartInfo("https://checkout.example/subscribe") { UseShellExecute = true });
            SubscribeButton.Content = "✓ Browser opened — come back here to enter your key";
            SubscribeButton.IsEnabled = false;
            // Swap emphasis — key button now becomes the primary CTA
            LicenseKeyButton.Content = "Enter my license key →";
            LicenseKeyButton.FontSize = 14;
        }

        private void LicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // The window closes here, and the caller opens the license entry.
            Result = PaywallResult.EnteredLicenseKey;
            Close();
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            Result = PaywallResult.Dismissed;
            Close();
        }
    }
}
