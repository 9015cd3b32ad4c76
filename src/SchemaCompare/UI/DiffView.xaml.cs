/*
 * Shows two texts as a side-by-side diff: Show runs LineDiff.Compare and LineDiff.Hunks, turns
 * each DiffLine into a Row with tinted backgrounds, and binds the rows to the Rows list. NextHunk
 * and PreviousHunk select and scroll to the first row of a hunk. HunkChanged fires after every
 * Show, Clear and move, so the host can refresh its hunk position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using EvraTor.SchemaCompare.Engine;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>
    /// Two texts side by side, line against line, the lines that differ tinted and grouped into
    /// hunks that can be stepped through.
    /// </summary>
    public partial class DiffView : UserControl
    {
        /// <summary>
        /// Start and End index into _rows; Reveal reads only Start.
        /// </summary>
        private List<(int Start, int End)> _hunks = new List<(int, int)>();
        private List<Row> _rows = new List<Row>();

        public DiffView()
        {
            InitializeComponent();
        }

        /// <summary>The rows shown; null when nothing is.</summary>
        public List<DiffLine> Diff { get; private set; }

        public int HunkCount => _hunks.Count;

        /// <summary>Below 0 until a hunk is chosen.</summary>
        public int CurrentHunk { get; private set; } = -1;

        public event EventHandler HunkChanged;

        public void Show(string left, string right, bool ignoreCase, bool ignoreWhitespace)
        {
            Diff = LineDiff.Compare(left, right, ignoreCase, ignoreWhitespace);
            _hunks = LineDiff.Hunks(Diff);
            // Tints come from the host's brushes each time Show runs, so a changed colour theme
            // applies to the next diff.
            Brush changed = Tint("SqlxWarn"), removed = Tint("SqlxBad"), added = Tint("SqlxGood");
            // A changed line is tinted on both sides, a left-only line on the left and a
            // right-only line on the right; any other row gets a null brush and no tint.
            _rows = Diff.Select(line => new Row(line,
                line.Kind == DiffKind.Changed ? changed : line.Kind == DiffKind.LeftOnly ? removed : null,
                line.Kind == DiffKind.Changed ? changed : line.Kind == DiffKind.RightOnly ? added : null)).ToList();
            Rows.ItemsSource = _rows;
            // Reset to -1 so that the first NextHunk moves to hunk 0.
            CurrentHunk = -1;
            HunkChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            Diff = null;
            _hunks = new List<(int, int)>();
            _rows = new List<Row>();
            Rows.ItemsSource = null;
            CurrentHunk = -1;
            HunkChanged?.Invoke(this, EventArgs.Empty);
        }

        public void NextHunk()
        {
            // At the last hunk, or with no hunks at all, nothing happens.
            if (CurrentHunk < HunkCount - 1)
                Reveal(CurrentHunk + 1);
        }

        public void PreviousHunk()
        {
            // Does nothing from -1 or 0, so the view never moves back past the first hunk.
            if (CurrentHunk > 0)
                Reveal(CurrentHunk - 1);
        }

        private void Reveal(int hunk)
        {
            CurrentHunk = hunk;
            Row first = _rows[_hunks[hunk].Start];
            Rows.SelectedItem = first;
            Rows.ScrollIntoView(first);
            HunkChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The host's status colour, faint enough to read text on.</summary>
        private static Brush Tint(string key)
        {
            Color color = (CompareHost.Current?.GetBrush(key) as SolidColorBrush)?.Color ?? Colors.Gray;
            // An alpha of 46 out of 255 keeps the hue while leaving the text readable; the brush
            // falls back to gray when the host has no solid brush for the key.
            var brush = new SolidColorBrush(Color.FromArgb(46, color.R, color.G, color.B));
            // Frozen, so every row can share the one brush without change tracking.
            brush.Freeze();
            return brush;
        }

        private sealed class Row
        {
            public Row(DiffLine line, Brush leftBrush, Brush rightBrush)
            {
                Left = line.Left;
                Right = line.Right;
                // A number of 0 or less means the row has no line on that side, so the number
                // column is left blank.
                LeftNumber = line.LeftNumber > 0 ? line.LeftNumber.ToString() : "";
                RightNumber = line.RightNumber > 0 ? line.RightNumber.ToString() : "";
                LeftBrush = leftBrush;
                RightBrush = rightBrush;
            }

            public string Left { get; }
            public string Right { get; }
            public string LeftNumber { get; }
            public string RightNumber { get; }
            public Brush LeftBrush { get; }
            public Brush RightBrush { get; }
        }
    }
}
