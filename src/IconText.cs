/*
 * Draws prose as positioned words, putting a command icon before any word that the caller's
 * predicate accepts. SetText splits the text by source line into whitespace-separated words,
 * measures each one once, fetches its icon from CommandIcons at the icon size, and records line
 * and blank-line breaks. LayOut then wraps the words greedily to the current width, stores their
 * positions and sets Height. OnPaint only draws those positions, laying out again if the width has
 * changed. Font must be set before SetText, because the measurements and line height are taken
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Eto.Drawing;
using Eto.Forms;

namespace LearnRhino9
{
    /// <summary>
    /// Prose with an icon where the author named a Rhino command.
    ///
    /// It lays itself out word by word, wrapping to its width and keeping
    /// the line breaks of the text.
    /// </summary>
    internal sealed class IconText : Drawable
    {
        private sealed class Word
        {
            public string Text;
            public Image Icon;       // null when this word is not a command
            public bool BreakBefore;
            /// <summary>
            /// Number of empty source lines just before this word's line; each adds one extra line
            /// step.
            /// </summary>
            public int BlankLinesBefore;
            public float X, Y, TextWidth;
        }

        /// <summary>
        /// Punctuation stays attached to each word. It is stripped only for the command check, so
        /// "(Loft)," is looked up as "Loft" but drawn whole.
        /// </summary>
        private static readonly Regex WordRx = new Regex(@"\S+", RegexOptions.Compiled);
        private static readonly char[] LeadPunctuation = { '(', '[', '"', '\'' };
        private static readonly char[] TrailPunctuation = { ',', ';', ':', '.', '!', '?', ')', ']', '"', '\'' };

        private readonly List<Word> _words = new List<Word>();
        private string _text = "";
        private int _laidOutWidth = -1;
        private float _iconGap = 2f, _lineGap = 1f;
        private Func<string, bool> _isCommand;
        private float _lineHeight, _iconSize;

        public IconText()
        {
            Font = SystemFonts.Default(10);
            TextColor = Theme.Text;
            Visible = false;
        }

        public Eto.Drawing.Font Font { get; set; }
        public Color TextColor { get; set; }
        public string Text => _text;

        /// <summary>isCommand decides, per word, whether it gets an icon.</summary>
        public void SetText(string text, Func<string, bool> isCommand)
        {
            // Skip the work when the prose is unchanged and already laid out.
            if ((text ?? "") == _text && (_words.Count > 0 || _text.Length == 0))
                return;

            _text = text ?? "";
            _isCommand = isCommand;
            _words.Clear();

            float lh = Font.LineHeight;
            // The icon is the line height plus 2, rounded. For a 13.3 line height that gives 15,
            // which then also becomes the line height.
            _iconSize = (float)Math.Round(lh + 2);
            _lineHeight = Math.Max(lh, _iconSize);

            var lines = _text.Replace("\r", "").Split('\n');
            int blank = 0;
            for (int li = 0; li < lines.Length; li++)
            {
                bool first = true;
                foreach (Match m in WordRx.Matches(lines[li]))
                {
                    var cmd = m.Value.TrimStart(LeadPunctuation).TrimEnd(TrailPunctuation);
                    Image icon = null;
                    if (cmd.Length > 0 && isCommand != null && isCommand(cmd))
                        icon = CommandIcons.Get(cmd, (int)_iconSize);

                    _words.Add(new Word
                    {
                        Text = m.Value,
                        Icon = icon,
                        BreakBefore = first && li > 0,
                        BlankLinesBefore = first ? blank : 0,
                        TextWidth = Font.MeasureString(m.Value).Width,
                    });
                    first = false;
                }
                // A line with no words is a blank line, kept as space before the next word.
                blank = first && li > 0 ? blank + 1 : 0;
            }

            Visible = _text.Trim().Length > 0;
            _laidOutWidth = -1;
            // Before the control has a width, this lays out with no limit, so each source line
            // stays on one row until OnSizeChanged supplies a width.
            LayOut(Width);
            Invalidate();
        }

        /// <summary>Re-stamp icons for the active theme without rebuilding the prose.</summary>
        public void Restyle()
        {
            var text = _text;
            // "\0" fails the equality check in SetText, so the words are rebuilt and
            // CommandIcons.Get runs again; its cache is keyed by the current theme.
            _text = "\0";          // force one pass through the icon loop
            SetText(text, _isCommand);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (Width != _laidOutWidth) LayOut(Width);
        }

        private void LayOut(int width)
        {
            // The width of one space, found as the difference between two measurements and never
            // less than 1.
            float gap = Math.Max(1, Font.MeasureString("x x").Width - Font.MeasureString("xx").Width);
            float limit = width > 0 ? width : float.MaxValue;

            float x = 0, y = 0;
            bool lineStart = true;
            foreach (var w in _words)
            {
                float run = (w.Icon != null ? _iconSize + _iconGap : 0) + w.TextWidth;
                // A line breaks only after it has at least one word, so a word wider than the
                // limit sits alone and overflows.
                if (w.BreakBefore || (!lineStart && x + gap + run > limit))
                {
                    x = 0; y += (_lineHeight + _lineGap) * (1 + w.BlankLinesBefore); lineStart = true;
                }
                if (!lineStart) x += gap;
                w.X = x; w.Y = y;
                x += run;
                lineStart = false;
            }

            // This is recorded before Height is set, so the resulting size change sees a matching
            // width and does not lay out again.
            _laidOutWidth = width;
            int height = (int)Math.Ceiling(_words.Count > 0 ? y + _lineHeight : 0);
            if (Height != height) Height = height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width != _laidOutWidth) LayOut(Width);

            var g = e.Graphics;
            // Vertically centres the text within the taller line. Since the icon size is always at
            // least the font line height plus 1.5, _lineHeight equals _iconSize and iconTop is 0.
            float textAscent = (_lineHeight - Font.LineHeight) / 2;
            float iconTop = (_lineHeight - _iconSize) / 2;

            foreach (var w in _words)
            {
                float x = w.X;
                if (w.Icon != null)
                {
                    g.DrawImage(w.Icon, x, w.Y + iconTop, _iconSize, _iconSize);
                    x += _iconSize + _iconGap;
                }
                g.DrawText(Font, TextColor, x, w.Y + textAscent, w.Text);
            }
        }
    }
}
