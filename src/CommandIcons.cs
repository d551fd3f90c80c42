using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using Eto.Drawing;

namespace LearnRhino9
{
    /// <summary>
    /// The Rhino icon that goes with a command name, rendered at the size it will
    /// be shown at. Returns null whenever no icon is found for the command - the
    /// caller then draws the bare word, unchanged.
    /// </summary>
    internal static class CommandIcons
    {
        private static readonly Dictionary<string, Eto.Drawing.Image> Cache
            = new Dictionary<string, Eto.Drawing.Image>(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, Entry> _index;
        private static bool _unavailable;

        private sealed class Entry
        {
            public object File;
            public Guid ImageId;
            public bool Exact;
        }

        /// <summary>
        /// Rhino's Toolbar Icons: the same SVG it puts on a macro button.
        /// In dark mode the dark strokes are lifted so they stay readable.
        /// </summary>
        public static Eto.Drawing.Image Get(string command, int points = 16)
        {
            if (_unavailable || string.IsNullOrWhiteSpace(command)) return null;
            // Leading underscore, hyphen and apostrophe are macro prefixes, so "_Line" and "Line"
            // share one cache entry and one index key.
            string key = command.Trim().TrimStart('_', '-', '\'');
            // Read on every call: a theme switch gives a new cache key instead of returning the
            // old recolour.
            bool dark = Theme.Dark;

            // Example key: "Line|16|dark". Size and theme are both part of it because each renders
            // a different image.
            string ck = key + "|" + points + "|" + (dark ? "dark" : "light");
            if (Cache.TryGetValue(ck, out var hit)) return hit;

            Eto.Drawing.Image result = null;
            try
            {
                // The index is built lazily on first use, and only once, even when it comes back
                // empty.
                if (_index == null) _index = BuildIndex();
                if (_index.TryGetValue(key, out var e))
                {
                    string svg = GetSvg(e.File, e.ImageId, dark);
                    if (!string.IsNullOrEmpty(svg))
                    {
                        if (dark) svg = ForDarkMode(svg);
                        // Rendered at twice the point size and wrapped as a scale-2 Icon, so it
                        // stays sharp on high-DPI screens.
                        var native = Render(svg, points * 2);
                        if (native != null)
                            result = new Eto.Drawing.Icon(2f, native);
                    }
                }
            }
            catch { result = null; }

            // A null result is stored as well, so an unknown word costs one lookup and never a
            // second reflection pass.
            Cache[ck] = result;          // a miss is as useful to remember as a hit
            return result;
        }

        private static Dictionary<string, Entry> BuildIndex()
        {
            var index = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

            // Reached through reflection so a host without ToolbarFiles disables icons rather than
            // failing to load.
            if (!(typeof(Rhino.RhinoApp).GetProperty("ToolbarFiles", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is IEnumerable files))
            { _unavailable = true; return index; }

            foreach (var f in files)
            {
                if (f == null) continue;

                // GetSvg is the only reader that yields SVG rather than pixels -
                // without it there is nothing to do.
                if (f.GetType().GetMethod("GetSvg", new[] { typeof(Guid), typeof(bool) }) == null) continue;

                // Not cast to ToolbarFile: that type is not referenced by this
                // plugin, so its members are reached by reflection.
                string path = f.GetType().GetProperty("Path")?.GetValue(f) as string;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;

                try { ReadMacros(f, path, index); }
                catch { }                       // one bad toolbar file must not sink the rest
            }

            // With no usable macros, later calls to Get return null straight away.
            if (index.Count == 0) _unavailable = true;
            return index;
        }

        // Read the XML directly: only the macro items, their bitmap id and
        // their script are needed here.
        private static void ReadMacros(object file, string path, Dictionary<string, Entry> index)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,      // a Rhino toolbar file declares its own DOCTYPE
                XmlResolver = null,                        // never reach out to fetch it
                IgnoreComments = true,
                IgnoreWhitespace = true,
            };

            using (var xr = XmlReader.Create(path, settings))
            {
                while (xr.ReadToFollowing("macro_item"))
                {
                    if (!Guid.TryParse(xr.GetAttribute("bitmap_id"), out var imageId)) continue;
                    // An empty Guid means the macro has no icon of its own, so it must not claim
                    // the command.
                    if (imageId == Guid.Empty) continue;            // no icon of its own

                    string script = null;
                    // ReadSubtree keeps the search for script inside this macro_item; on return
                    // the outer reader sits past it.
                    using (var sub = xr.ReadSubtree())
                    {
                        while (sub.Read())
                        {
                            if (sub.NodeType == XmlNodeType.Element && sub.Name == "script")
                            { script = sub.ReadElementContentAsString(); break; }
                        }
                    }

                    string cmd = CommandOf(script, out bool exact);
                    if (cmd == null) continue;

                    // A single-command script is THE button for that command, so it
                    // wins over a longer script that merely begins with it. Otherwise
                    // the first button found for the command keeps it.
                    if (!index.TryGetValue(cmd, out var have) || (exact && !have.Exact))
                        index[cmd] = new Entry { File = file, ImageId = imageId, Exact = exact };
                }
            }
        }

        /// <summary>The command a macro runs, from its script - and whether the script IS that command.</summary>
        internal static string CommandOf(string script, out bool exact)
        {
            exact = false;
            if (string.IsNullOrWhiteSpace(script)) return null;

            // A leading "!" cancels any running command and is not part of the command name.
            // Example: "! _Line" gives tok ["_Line"], cmd "Line", exact true.
            string[] tok = script.Trim().TrimStart('!').Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0) return null;

            string cmd = tok[0].TrimStart('\'', '_', '-');
            if (cmd.Length == 0) return null;
            foreach (char c in cmd)
                if (!char.IsLetterOrDigit(c)) return null;      // a macro-only option, not a command
            exact = tok.Length == 1;
            return cmd;
        }

        // GetSvg is looked up on the type of the toolbar file object itself.
        private static string GetSvg(object file, Guid imageId, bool dark)
            => file.GetType().GetMethod("GetSvg", new[] { typeof(Guid), typeof(bool) })?.Invoke(file, new object[] { imageId, dark }) as string;

        // Render and convert in one step: the bitmap RhinoCommon's BitmapFromSvg
        // returns is converted to an Eto bitmap and then disposed.
        private static MethodInfo _toEto;
        private static bool _toEtoLooked;

        private static Eto.Drawing.Bitmap Render(string svg, int pixels)
        {
            var rhinoUi = typeof(Rhino.RhinoApp).Assembly.GetType("Rhino.UI.DrawingUtilities");
            var bitmapFromSvg = rhinoUi?.GetMethod("BitmapFromSvg", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(int), typeof(int) }, null);
            // Without the renderer no icon can ever be drawn, so every later Get returns null at
            // once.
            if (bitmapFromSvg == null) { _unavailable = true; return null; }

            // Held as object: the rendered bitmap is only handed on and disposed.
            var rendered = bitmapFromSvg.Invoke(null, new object[] { svg, pixels, pixels });
            if (rendered == null) return null;
            try
            {
                return ToEto(rendered, pixels);
            }
            finally
            {
                (rendered as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Converts through Rhino.UI.EtoExtensions when the host ships it. The
        /// pixel copy behind it remains as a fallback for a host that does not.
        /// </summary>
        private static Eto.Drawing.Bitmap ToEto(object rendered, int pixels)
        {
            // The reflection lookup runs once; a null result is remembered through the flag and
            // never retried.
            if (!_toEtoLooked)
            {
                _toEtoLooked = true;
                _toEto = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Rhino.UI")
                    ?.GetType("Rhino.UI.EtoExtensions")
                    ?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "ToEto"
                        && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType.FullName == "System.Drawing.Bitmap"
                        && typeof(Eto.Drawing.Bitmap).IsAssignableFrom(m.ReturnType));
            }

            // When Rhino.UI supplies ToEto, that conversion is used and the per-pixel loop is
            // skipped.
            if (_toEto != null && _toEto.Invoke(null, new[] { rendered }) is Eto.Drawing.Bitmap b)
                return b;

            var getPixel = rendered.GetType().GetMethod("GetPixel", new[] { typeof(int), typeof(int) });
            if (getPixel == null) return null;

            var bmp = new Eto.Drawing.Bitmap(pixels, pixels, Eto.Drawing.PixelFormat.Format32bppRgba);
            using (var data = bmp.Lock())
                for (int y = 0; y < pixels; y++)
                    for (int x = 0; x < pixels; x++)
                    {
                        // Every pixel goes through a reflection call; slow, but only reached on
                        // the fallback path and cached afterwards.
                        var raw = (System.Drawing.Color)getPixel.Invoke(rendered, new object[] { x, y });
                        data.SetPixel(x, y, Eto.Drawing.Color.FromArgb(raw.R, raw.G, raw.B, raw.A));
                    }
            return bmp;
        }

        private static readonly Regex HexColour = new Regex("#([0-9a-fA-F]{6}|[0-9a-fA-F]{3})\\b", RegexOptions.Compiled);
        private static readonly Regex NamedBlack = new Regex("(stroke|fill)=\"black\"", RegexOptions.Compiled);

        /// <summary>
        /// Lift dark strokes so they read against black. Coloured fills stay
        /// where they are - only a colour that is near-black and unsaturated
        /// is a line.
        /// </summary>
        internal static string ForDarkMode(string svg)
        {
            string lifted = HexColour.Replace(svg, m =>
            {
                string h = m.Groups[1].Value;
                // Short hex is expanded digit by digit: "#333" becomes "#333333".
                if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });

                int v = Convert.ToInt32(h, 16);
                int r = (v >> 16) & 0xFF, g = (v >> 8) & 0xFF, b = v & 0xFF;
                int hi = Math.Max(r, Math.Max(g, b)), lo = Math.Min(r, Math.Min(g, b));

                // Achromatic and dark means a stroke; anything else is kept.
                if (hi - lo > 24 || hi >= 128) return m.Value;
                return "#" + (255 - r).ToString("X2") + (255 - g).ToString("X2") + (255 - b).ToString("X2");
            });

            // The named colour black is matched only in stroke= or fill= attributes and is set to
            // a fixed light grey.
            return NamedBlack.Replace(lifted, m => $"{m.Groups[1].Value}=\"#E6E6E6\"");
        }
    }
}
