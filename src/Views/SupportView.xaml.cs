/*
 * Donation page: two buttons open fixed links in the system's default handler and two copy the
 * same links to the clipboard; each outcome is reported through a toast in Finnish or English.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using EnigmaSuite.Services;
using EnigmaSuite.State;

namespace EnigmaSuite.Views
{
    public partial class SupportView : UserControl
    {
        public const string BuyMeACoffeeUrl = "https://buymeacoffee.com/seltevik";
        public const string PayPalUrl = "https://www.paypal.com/paypalme/my/profile";

        public SupportView()
        {
            InitializeComponent();
        }

        private void OpenBuyMeACoffee_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(BuyMeACoffeeUrl);
        }

        private void OpenPayPal_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(PayPalUrl);
        }

        private void CopyBmacLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so failures become an error toast.
                Clipboard.SetText(BuyMeACoffeeUrl);
                EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Buy Me a Coffee -linkki kopioitu leikepöydälle!" : "Buy Me a Coffee link copied to clipboard!", isError: false);
            }
            catch (Exception ex)
            {
                EnigmaSuiteState.Instance.ShowToast((LocalizationService.Instance.IsFinnish ? "Kopiointi epäonnistui: " : "Copy failed: ") + ex.Message, isError: true);
            }
        }

        private void CopyPayPalLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(PayPalUrl);
                EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "PayPal-linkki kopioitu leikepöydälle!" : "PayPal link copied to clipboard!", isError: false);
            }
            catch (Exception ex)
            {
                EnigmaSuiteState.Instance.ShowToast((LocalizationService.Instance.IsFinnish ? "Kopiointi epäonnistui: " : "Copy failed: ") + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// UseShellExecute must be true so the URL goes to the shell's default handler instead of
        /// being started as an executable; any failure becomes a toast rather than an exception.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                EnigmaSuiteState.Instance.ShowToast((LocalizationService.Instance.IsFinnish ? "Selaimen avaaminen epäonnistui: " : "Failed to open browser: ") + ex.Message, isError: true);
            }
        }
    }
}
