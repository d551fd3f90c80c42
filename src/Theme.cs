using Eto.Drawing;
using Eto.Forms;

namespace LearnRhino9
{
    /// <summary>
    /// Colours derived from Eto's own palette, so the chrome follows the
    /// Mac system theme / Windows colour scheme rather than fighting it.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// Whether the system theme is dark. Eto has no ready-made property for
        /// this, so it is inferred from the control background's brightness.
        /// </summary>
        public static bool Dark
        {
            get
            {
                try
                {
                    var bg = SystemColors.ControlBackground;
                    // Eto colour channels run from 0 to 1, so 0.5 is mid-grey on this
                    // luminance-weighted scale.
                    float luma = 0.299f * bg.R + 0.587f * bg.G + 0.114f * bg.B;
                    return luma < 0.5f;
                }
                catch { return false; }
            }
        }

        // The accent: a lighter blue in dark mode, a deeper blue in light mode.
        public static Color Accent => Dark ? Color.FromArgb(110, 168, 255, 255) : Color.FromArgb(24, 95, 214, 255);

        // Header band colours, the same in both modes.
        public static Color HeaderBg => Color.FromArgb(18, 74, 178, 255);
        public static Color HeaderSub => Color.FromArgb(200, 222, 255, 255);
        public static Color Track => Color.FromArgb(10, 48, 120, 255);
        public static Color Fill => Color.FromArgb(120, 190, 255, 255);

        public static Color Muted => Dark ? Color.FromArgb(158, 164, 176, 255) : Color.FromArgb(92, 98, 110, 255);
        public static Color Text => SystemColors.ControlText;
    }
}
