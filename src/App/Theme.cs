/*
 * Holds the global Dark flag and the light and dark palettes. FixBack swaps known background
 * colors through two lookup maps that are built on first use, in either direction depending on
 * Dark. FixFg brightens dim text in dark mode and turns DarkFg back to black in light mode. Colors
 * that are not recognised pass through unchanged.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ChanAlert.App
{
    public static class Theme
    {
        public static bool Dark = false;

        public static readonly Color LightBg = Color.White;
        public static readonly Color LightPanel = Color.FromArgb(0xF8, 0xF8, 0xFA);
        public static readonly Color LightFg = Color.Black;
        public static readonly Color DarkBg = Color.FromArgb(0x20, 0x21, 0x24);
        public static readonly Color DarkPanel = Color.FromArgb(0x30, 0x31, 0x36);
        public static readonly Color DarkFg = Color.FromArgb(0xE1, 0xE2, 0xE6);
        public static readonly Color DarkSel = Color.FromArgb(0x3C, 0x5A, 0x8C);
        private static readonly Color DarkBuyBack = Color.FromArgb(0x4A, 0x2A, 0x2A);
        private static readonly Color DarkSellBack = Color.FromArgb(0x24, 0x42, 0x30);
        private static readonly Color DarkResonBack = Color.FromArgb(0x4C, 0x44, 0x1E);
        private static readonly Color DarkField = Color.FromArgb(0x28, 0x29, 0x2E);

        public static Color ListBg { get { return Dark ? DarkBg : Color.White; } }
        public static Color ListFg { get { return Dark ? DarkFg : Color.Black; } }
        public static Color HeaderBg { get { return Dark ? DarkPanel : Color.FromArgb(245, 245, 248); } }
        public static Color FormBg { get { return Dark ? DarkBg : Color.White; } }

        private static Dictionary<int, Color> _lite2dark;
        private static Dictionary<int, Color> _dark2lite;
        /// <summary>
        /// Both maps are assigned only after they are filled, so later calls return early. The keys
        /// are ARGB integers, so named White and FromArgb(255,255,255) share one key.
        /// </summary>
        private static void BuildMaps()
        {
            if (_lite2dark != null) return;
            Dictionary<int, Color> l2d = new Dictionary<int, Color>();
            Dictionary<int, Color> d2l = new Dictionary<int, Color>();
            AddPair(l2d, d2l, Color.White,                   DarkBg);
            AddPair(l2d, d2l, Color.FromArgb(255, 255, 255), DarkBg);
            AddPair(l2d, d2l, Color.FromArgb(248, 248, 250), DarkPanel);
            AddPair(l2d, d2l, Color.FromArgb(245, 245, 248), DarkPanel);
            AddPair(l2d, d2l, Color.FromArgb(240, 240, 244), DarkPanel);
            AddPair(l2d, d2l, Color.FromArgb(250, 250, 252), DarkField);
            AddPair(l2d, d2l, Color.FromArgb(252, 252, 254), DarkField);
            AddPair(l2d, d2l, Color.FromArgb(255, 235, 235), DarkBuyBack);
            AddPair(l2d, d2l, Color.FromArgb(232, 248, 238), DarkSellBack);
            AddPair(l2d, d2l, Color.FromArgb(255, 245, 200), DarkResonBack);
            _lite2dark = l2d;
            _dark2lite = d2l;
        }
        /// <summary>
        /// The first pair wins in each direction. DarkBg therefore maps back to White, DarkPanel to
        /// (248,248,250) and DarkField to (250,250,252), because later pairs that reuse a dark
        /// color are ignored.
        /// </summary>
        private static void AddPair(Dictionary<int, Color> a, Dictionary<int, Color> b, Color light, Color dark)
        {
            if (!a.ContainsKey(light.ToArgb())) a[light.ToArgb()] = dark;
            if (!b.ContainsKey(dark.ToArgb())) b[dark.ToArgb()] = light;
        }
        public static Color FixBack(Color c)
        {
            try
            {
                // Fully transparent colors are never remapped.
                if (c.A == 0) return c;
                BuildMaps();
                Color m;
                // For example, (245,245,248) becomes DarkPanel when Dark is set and is returned
                // unchanged in light mode.
                if (_lite2dark.TryGetValue(c.ToArgb(), out m)) return Dark ? m : c;
                // For example, DarkPanel becomes (248,248,250) in light mode. Colors found in
                // neither map fall through and are returned as given.
                if (_dark2lite.TryGetValue(c.ToArgb(), out m)) return Dark ? c : m;
            }
            catch { }
            return c;
        }
        public static Color FixFg(Color c)
        {
            if (Dark)
            {
                if (c.A == 0) return c;
                // Weighted luminance decides the result. Black gives 0 and pure red gives 76, so
                // both become DarkFg. DarkFg itself gives 226 and is kept.
                int lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                if (lum <= 140) return DarkFg;
                return c;
            }
            // Color equality compares more than ARGB, so only a color built the same way as DarkFg
            // matches here.
            if (c == DarkFg) return LightFg;
            return c;
        }
    }
}
