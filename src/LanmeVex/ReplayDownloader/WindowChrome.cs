/*
 * Two helpers that give a WPF window a dark look. One asks the Desktop Window Manager for a dark
 * title bar once the native window exists. The other installs an implicit Button style whose
 * template draws only the colours and padding the code sets. LicenseWindow.DialogShell calls both
 * before a dialog is shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    internal static class WindowChrome
    {
        // DWMWA_USE_IMMERSIVE_DARK_MODE: 20 on Win10 20H1+/Win11, 19 on Win10 1809-1909.
        private const int DarkModeAttribute    = 20;
        private const int DarkModeAttributeOld = 19;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Dark title bar once the window has a handle; nothing happens where DWM refuses.
        public static void EnableDarkTitleBar(Window window)
        {
            // The handle exists only from SourceInitialized on. The newer attribute id is tried
            // first, and 19 is used only when the call with 20 returns a nonzero HRESULT, as it
            // does on older Windows 10 builds.
            window.SourceInitialized += (s, e) =>
            {
                try
                {
                    IntPtr hwnd = new WindowInteropHelper(window).Handle;
                    int on = 1;
                    if (DwmSetWindowAttribute(hwnd, DarkModeAttribute, ref on, sizeof(int)) != 0)
                        DwmSetWindowAttribute(hwnd, DarkModeAttributeOld, ref on, sizeof(int));
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
            };
        }

        // Implicit flat Button style for the window, so the Background, BorderBrush
        // and Padding the code sets on its buttons show instead of the OS chrome.
        public static void ApplyFlatButtonStyle(Window window)
        {
            // The template is a Border named PART_Bg whose background, border and padding are
            // bound to the Button's own properties, with 3-unit rounded corners and the content
            // centred.
            var template = new ControlTemplate(typeof(Button));
            var bg = new FrameworkElementFactory(typeof(Border));
            bg.Name = "PART_Bg";
            bg.SetValue(Border.BackgroundProperty,      new TemplateBindingExtension(Control.BackgroundProperty));
            bg.SetValue(Border.BorderBrushProperty,     new TemplateBindingExtension(Control.BorderBrushProperty));
            bg.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bg.SetValue(Border.PaddingProperty,         new TemplateBindingExtension(Control.PaddingProperty));
            bg.SetValue(Border.CornerRadiusProperty,    new CornerRadius(3));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
            bg.AppendChild(content);
            template.VisualTree = bg;

            // Without the OS chrome a disabled button would look enabled.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // The setter targets PART_Bg by name, so the whole drawn button, border and content
            // together, fades to half opacity.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "PART_Bg"));
            template.Triggers.Add(disabled);

            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            // Keyed by the Button type, the style applies to every Button in this window that sets
            // no Style of its own.
            window.Resources[typeof(Button)] = style;
        }
    }
}
