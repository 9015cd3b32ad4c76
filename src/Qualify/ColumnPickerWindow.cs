using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;

namespace EvraTor.Qualify
{
    /// <summary>One column row in the picker — the range star column it stands for; <see cref="Group"/> is its table heading.</summary>
    internal sealed class ColumnPickerItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private int _tickOrder;

        public ColumnPickerItem(StarColumn column, string group)
        {
            Column = column;
            Group = group;
        }

        public StarColumn Column { get; }
        public string Group { get; }
        public string Name => Column.Column;

        /// <summary>0 = unchecked; 1..n = pick order.</summary>
        public int TickOrder
        {
            get => _tickOrder;
            internal set
            {
                if (_tickOrder == value)
                    return;
                _tickOrder = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TickOrder)));
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                Ticked?.Invoke(this);
            }
        }

        internal event Action<ColumnPickerItem> Ticked;
        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal sealed class ColumnPickerModel
    {
        public ColumnPickerModel(IReadOnlyList<StarColumn> columns)
        {
            // Each item raises Ticked into this model, which keeps the tick order.
            Items = columns.Select(c => new ColumnPickerItem(c, Heading(c))).ToList();
            foreach (var item in Items)
                item.Ticked += OnTicked;
            Visible = Items;
        }

        public IReadOnlyList<ColumnPickerItem> Items { get; }
        public IReadOnlyList<ColumnPickerItem> Visible { get; private set; }
        public int CheckedCount => Items.Count(i => i.IsChecked);

        /// <summary>
        /// The alias is shown only when it differs from the table name ignoring case, e.g. "Orders
        /// (o)".
        /// </summary>
        internal static string Heading(StarColumn c) =>
            !string.IsNullOrEmpty(c.Alias) && !string.Equals(c.Table, c.Alias, StringComparison.OrdinalIgnoreCase)
                ? c.Table + " (" + c.Alias + ")"
                : c.Table;

        /// <summary>
        /// Renumbers the ticks on every toggle: the ticked keep their pick order as 1..n
        /// and the rest go to 0, so unticking closes the gap either way.
        /// </summary>
        private void OnTicked(ColumnPickerItem item)
        {
            // int.MaxValue sorts a fresh tick after every existing 1..n. With A=1 and B=2, ticking
            // C gives C=3. Unticking A then gives B=1 and C=2.
            item.TickOrder = item.IsChecked ? int.MaxValue : 0; // the user's fresh tick lands last…
            int n = 0;
            // ToList sorts fully before any TickOrder is rewritten. Setting TickOrder never raises
            // Ticked, so renumbering cannot recurse.
            foreach (var ticked in Items.Where(i => i.IsChecked).OrderBy(i => i.TickOrder).ToList())
                ticked.TickOrder = ++n; // …and the renumbering settles the order
        }

        /// <summary>
        /// Narrows the visible rows: space-separated words, all of which a row must contain — in its
        /// column name or, for an "alias.col" word, with that exact alias. Matches are contiguous
        /// case-insensitive substrings.
        /// </summary>
        public IReadOnlyList<ColumnPickerItem> Filter(string query)
        {
            var words = (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The filtered rows are stored so Select/Deselect all act only on what is shown.
            return Visible = words.Length == 0
                ? Items
                : Items.Where(i => words.All(w => Matches(i, w))).ToList();
        }

        private static bool Matches(ColumnPickerItem item, string word)
        {
            if (item.Name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            int dot = word.IndexOf('.');
            // A word starting with a dot, such as ".id", can match only through the column-name
            // test.
            return dot > 0
                && string.Equals(item.Column.Alias, word.Substring(0, dot), StringComparison.OrdinalIgnoreCase)
                && item.Name.IndexOf(word.Substring(dot + 1), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Ticks the visible rows only.</summary>
        public void SelectAllVisible()
        {
            // Each tick raises Ticked, so ticking n rows renumbers n times.
            foreach (var item in Visible)
                item.IsChecked = true;
        }

        public void DeselectAllVisible()
        {
            foreach (var item in Visible)
                item.IsChecked = false;
        }

        /// <summary>
        /// Enter/OK. Nothing ticked defaults to the highlighted column. Ticks come back in the
        /// displayed table order when <paramref name="tableOrder"/> is set, otherwise in pick order.
        /// </summary>
        public IReadOnlyList<StarColumn> Result(bool tableOrder, ColumnPickerItem highlighted = null)
        {
            // Items keep the order the columns were supplied in, which is the table order.
            var ticked = Items.Where(i => i.IsChecked).ToList();
            if (ticked.Count == 0)
                return highlighted == null ? Array.Empty<StarColumn>() : new[] { highlighted.Column };
            return (tableOrder ? ticked : ticked.OrderBy(i => i.TickOrder).ToList()).Select(i => i.Column).ToList();
        }
    }
}
