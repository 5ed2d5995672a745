/*
 * Provides the License dialog and the helpers that both it and AboutWindow are built from.
 * DialogShell styles a window and returns the empty panel to fill, Line makes one wrapped text
 * line, and StateText words the license state. The License dialog only reports that state, in the
 * OK status brush when licensed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    // License state and the free-tier caps. Activation is not offered in this
    // version: this window makes, accepts and checks no key and never sets
    // IsLicensed. onChanged runs when it closes so the caller refreshes.
    internal class LicenseWindow : Window
    {
        public LicenseWindow(DownloaderSettings settings, Action onChanged)
        {
            var lines = DialogShell(this, "License");
            lines.Children.Add(Line(StateText(settings), settings.IsLicensed ? Theme.StatusOk : Theme.TextPrimary));
            lines.Children.Add(Line("License activation is not available in this version.", Theme.TextSecondary));
            Closed += (s, e) => onChanged?.Invoke();
        }

        internal static string StateText(DownloaderSettings settings)
        {
            if (settings.IsLicensed) return "Licensed";
            // The wording follows LicenseLimits, so changing a cap changes the text. The plural
            // "s" is dropped only when the instrument cap is 1; a cap of 3 reads "up to 3
            // instruments and … days per download".
            return "Free tier · up to " + LicenseLimits.FreeMaxInstruments + " instrument" +
                   (LicenseLimits.FreeMaxInstruments == 1 ? "" : "s") +
                   " and " + LicenseLimits.FreeMaxDays + " days per download";
        }

        // Dark modal shell shared with AboutWindow: title, a panel for the
        // caller's lines (returned), and a Close button.
        internal static StackPanel DialogShell(Window w, string title)
        {
            w.Title                 = title + " — Replay Downloader";
            w.Width                 = 440;
            w.SizeToContent         = SizeToContent.Height;
            w.ResizeMode            = ResizeMode.NoResize;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.ShowInTaskbar         = false;
            w.Background            = Theme.BgPanel;
            w.Foreground            = Theme.TextPrimary;
            w.FontFamily            = Theme.UiFont;
            // Both hooks are attached before the window is shown. The dark title bar waits for
            // SourceInitialized, and the implicit flat style also reaches the Close button created
            // below.
            WindowChrome.EnableDarkTitleBar(w);
            WindowChrome.ApplyFlatButtonStyle(w);

            var root = new StackPanel { Margin = new Thickness(20) };
            var heading = Line(title.ToUpperInvariant(), Theme.TextSecondary);
            heading.FontSize   = 11;
            heading.FontWeight = FontWeights.SemiBold;
            root.Children.Add(heading);

            var lines = new StackPanel();
            root.Children.Add(lines);

            var close = new Button
            {
                Content             = "Close",
                Background          = Theme.BgControl,
                Foreground          = Theme.TextPrimary,
                BorderBrush         = Theme.BorderNormal,
                BorderThickness     = new Thickness(1),
                Padding             = new Thickness(16, 5, 16, 5),
                Margin              = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            close.Click += (s, e) => w.Close();
            root.Children.Add(close);

            w.Content = root;
            // Only the inner panel is returned, so the caller's lines land between the heading and
            // the Close button.
            return lines;
        }

        /// <summary>
        /// Shared line factory: 13-point wrapped text with 8 units of bottom spacing. Callers
        /// change the font size or weight on the returned block, as the About product line does.
        /// </summary>
        internal static TextBlock Line(string text, Brush foreground)
        {
            return new TextBlock
            {
                Text         = text,
                Foreground   = foreground,
                FontSize     = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 8)
            };
        }
    }
}
