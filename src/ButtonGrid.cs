using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace LearnRhino9
{
    /// <summary>
    /// A row of action buttons that fits its width: it gets as many columns as
    /// will REALLY fit, given each button's natural width, and re-fits when it
    /// is given a new width (TableLayout alone only partitions width, so in
    /// leftover space the buttons would simply grow).
    /// </summary>
    internal sealed class ButtonGrid : Panel
    {
        private readonly Control[] _items;
        private readonly int _maxColumns;
        private int _columns = -1;
        // The width of a column is measured ONCE, the first time a width is
        // known, and reused for every later fit.
        private int _cellWidth = -1;

        public ButtonGrid(int maxColumns, params Control[] items)
        {
            // Null entries are dropped here, so every later loop and Max over _items can assume
            // non-null controls.
            _items = (items ?? new Control[0]).Where(c => c != null).ToArray();
            // Clamped to 1..item count: seven columns for three buttons would leave four empty
            // cells taking width.
            _maxColumns = Math.Max(1, Math.Min(maxColumns, Math.Max(1, _items.Length)));
            foreach (var b in _items.OfType<Button>())
                b.MinimumSize = new Size(44, 0);
            // Starts at the widest layout; Fit narrows it once a real width arrives.
            Arrange(_maxColumns);
        }

        /// <summary>Called once the panel has a width - it cannot know its own width before layout.</summary>
        public void Fit(int width)
        {
            // An empty grid or a not-yet-laid-out width leaves the current arrangement as it is.
            if (width <= 0 || _items.Length == 0) return;
            if (_cellWidth <= 0)
                _cellWidth = _items.Max(Natural);

            // Each column costs a button plus a gap; the last needs no gap after it.
            int cols = Math.Max(1, Math.Min(_maxColumns, (width + Gap) / (_cellWidth + Gap)));
            // Rebuilding replaces Content, so it is done only when the column count actually
            // changes.
            if (cols != _columns)
                Arrange(cols);
        }

        /// <summary>
        /// Used both as the table spacing and in Fit's arithmetic; the two must stay equal.
        /// Example: width 300, cell 90 gives (300+6)/(90+6) = 3 columns.
        /// </summary>
        private const int Gap = 6;

        // A control's unconstrained width - the width it would pack into. From the
        // measured size for buttons (text AND icon); from the length of the text
        // plus that internal padding if the size has not been measured yet.
        private static int Natural(Control c)
        {
            try
            {
                // A preferred size of 0, or a throw before the control is realised, falls through
                // to the text estimate.
                var pref = c.GetPreferredSize();
                int measured = (int)Math.Ceiling(pref.Width);
                if (measured > 0) return measured;
            }
            catch { }

            string text = (c as TextControl)?.Text ?? "";
            float w = SystemFonts.Default().MeasureString(text).Width;
            // Text width plus 32 for padding, plus 22 more when a button has an image; these are
            // estimates, not measurements.
            return (int)Math.Ceiling(w) + 32 + (((c as Button)?.Image != null) ? 22 : 0);
        }

        // Rebuilds the table for the given column count; the last row is padded
        // with empty cells so every column keeps the same width.
        private void Arrange(int columns)
        {
            _columns = columns;
            var layout = new TableLayout { Spacing = new Size(Gap, Gap) };
            for (int i = 0; i < _items.Length; i += columns)
            {
                var row = new TableRow();
                for (int c = 0; c < columns; c++)
                    row.Cells.Add(new TableCell(i + c < _items.Length ? _items[i + c] : null, scaleWidth: true));
                layout.Rows.Add(row);
            }
            Content = layout;
        }
    }
}
