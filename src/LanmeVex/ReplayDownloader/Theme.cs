/*
 * Holds the dark palette and the two font families as static fields, built once when Theme is
 * first used. Every brush is parsed from its hex string and frozen by Frozen before it is stored,
 * so all the windows share one instance per colour.
 */
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    // Dark palette shared by the add-on's windows. Brushes are frozen so any
    // thread may read them.
    internal static class Theme
    {
        public static readonly SolidColorBrush BgDarkest     = Frozen("#141414");
        public static readonly SolidColorBrush BgPanel       = Frozen("#1E1E1E");
        public static readonly SolidColorBrush BgControl     = Frozen("#262626");
        public static readonly SolidColorBrush BgControlSoft = Frozen("#2E2E2E");
        public static readonly SolidColorBrush BgHover       = Frozen("#3A3A3A");
        public static readonly SolidColorBrush BgFooter      = Frozen("#1A1A1A");
        public static readonly SolidColorBrush BorderNormal  = Frozen("#383838");

        public static readonly SolidColorBrush TextPrimary   = Frozen("#E8E8E8");
        public static readonly SolidColorBrush TextSecondary = Frozen("#A6A6A6");
        public static readonly SolidColorBrush TextMuted     = Frozen("#7A7A7A");
        public static readonly SolidColorBrush TextFaint     = Frozen("#5C5C5C");

        public static readonly SolidColorBrush AccentBlue    = Frozen("#3B82F6");
        public static readonly SolidColorBrush AccentBlueHi  = Frozen("#60A5FA");
        public static readonly SolidColorBrush AccentBlueLo  = Frozen("#2563EB");

        public static readonly SolidColorBrush StatusOk      = Frozen("#22C55E");
        public static readonly SolidColorBrush StatusWarn    = Frozen("#F59E0B");
        public static readonly SolidColorBrush StatusError   = Frozen("#EF4444");
        public static readonly SolidColorBrush StatusIdle    = Frozen("#6B7280");

        public static readonly FontFamily UiFont   = new FontFamily("Segoe UI");
        public static readonly FontFamily MonoFont = new FontFamily("Consolas");

        /// <summary>
        /// Freeze makes the brush read-only, which lets it be shared across elements and threads. A
        /// string ColorConverter cannot parse would throw during type initialization, leaving every
        /// Theme member unusable.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
