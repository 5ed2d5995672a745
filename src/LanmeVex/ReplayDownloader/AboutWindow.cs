/*
 * Builds the About dialog by filling the dark shell from LicenseWindow.DialogShell with a product
 * line, the version, the license state from LicenseWindow.StateText and a support hyperlink. Every
 * text line comes from LicenseWindow.Line, so size, wrapping and spacing match the License dialog,
 * and the shell's own Close button ends the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    // Footer "About": product, version, license state and the support site.
    internal class AboutWindow : Window
    {
        private const string Version = "1.0.7";

        public AboutWindow(DownloaderSettings settings)
        {
            var lines = LicenseWindow.DialogShell(this, "About");
            var product = LicenseWindow.Line("LanmeVex · Replay Downloader", Theme.TextPrimary);
            product.FontSize   = 15;
            product.FontWeight = FontWeights.SemiBold;
            lines.Children.Add(product);
            lines.Children.Add(LicenseWindow.Line("Version " + Version, Theme.TextSecondary));
            lines.Children.Add(LicenseWindow.Line("License: " + LicenseWindow.StateText(settings), Theme.TextSecondary));

            // Same support site as the main window's brand strip.
            var link = new Hyperlink(new Run("lanmevex.example"))
            {
                Foreground  = Theme.AccentBlueHi,
                NavigateUri = new Uri("https://lanmevex.example")
            };
            // A WPF Hyperlink in a plain Window does not follow NavigateUri by itself, so the
            // handler opens the address through the shell. A failure is logged instead of thrown,
            // and Handled stops the event from routing further.
            link.RequestNavigate += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception ex) { ReplayDownloaderAddOn.Log("link open failed: " + ex.Message); }
                e.Handled = true;
            };
            var support = LicenseWindow.Line("Support: ", Theme.TextSecondary);
            support.Inlines.Add(link);
            lines.Children.Add(support);
        }
    }
}
