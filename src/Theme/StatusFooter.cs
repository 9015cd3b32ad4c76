using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace EvraTor.Theme
{
    /// <summary>
    /// Strengthens a footer <see cref="TextBlock"/> while work is in progress.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>How.</b> An element marked with the attached <b>Track</b> property turns busy/idle
    /// off the displayed text itself (default off): the property binds the control's own
    /// <c>Text</c> into a watched slot and re-evaluates whenever <c>Text</c> changes, so
    /// callers declare intent once and never drive the style by hand. Busy means the text
    /// ends in an ellipsis (<c>…</c> or <c>...</c>), optionally with an "N of M"/"N / M"
    /// progress count in parentheses, e.g. "Generating changes script…",
    /// "Changing table role... (1 of 2)"; plain ready/error messages stay idle. The explicit
    /// <c>Busy</c> property overrides the heuristic for a caller that knows better.
    /// Configure from XAML (<c>sqlx:StatusFooter.Track="True"</c>) or in code.
    /// </para>
    /// <para>
    /// <b>Busy look.</b> FontSize grows by <see cref="BusyFontIncrease"/>, the weight becomes
    /// SemiBold and Foreground is bound to the <c>"SqlxHighlight"</c> theme resource. On
    /// return to idle the element's previous local values are restored (or cleared when
    /// there were none); a Foreground that was a resource reference is bound again to its
    /// resource key, and one that was a data binding gets its binding back.
    /// </para>
    /// </remarks>
    public static class StatusFooter
    {
        /// <summary>Font-size increase applied while a wait is in progress (the "bigger" in bigger+brighter).</summary>
        public const double BusyFontIncrease = 3.0;

        private const string BusyBrushKey = "SqlxHighlight";
        private const string FallbackBrushKey = "SqlxTextMuted";

        /// <summary>True: own the element's busy indication (ShimmerWhileBusy-style behaviour).</summary>
        public static bool GetTrack(DependencyObject d) { return (bool)d.GetValue(TrackProperty); }
        public static void SetTrack(DependencyObject d, bool value) { d.SetValue(TrackProperty, value); }
        public static bool GetBusy(DependencyObject d) { return (bool)d.GetValue(BusyProperty); }
        public static void SetBusy(DependencyObject d, bool value) { d.SetValue(BusyProperty, value); }

        /// <summary>True: own the text-driven busy indication — the element's displayed
        /// text itself drives the busy look (default off; explicit callers stay in control).</summary>
        public static readonly DependencyProperty TrackProperty =
            DependencyProperty.RegisterAttached("Track", typeof(bool), typeof(StatusFooter),
                new PropertyMetadata(false, OnTrackChanged));

        /// <summary>True while work is in progress (explicit override for the Track heuristic).</summary>
        public static readonly DependencyProperty BusyProperty =
            DependencyProperty.RegisterAttached("Busy", typeof(bool), typeof(StatusFooter),
                new PropertyMetadata(false, (d, _) => Update(d as TextBlock)));

        // Tracked text binding (WatchedText = Text via Source=this): its changes are the
        // "Text changed" signal that re-evaluates the busy state.
        // Only installed while Track is on.
        private static readonly DependencyProperty WatchedTextProperty =
            DependencyProperty.RegisterAttached("WatchedText", typeof(string), typeof(StatusFooter),
                new PropertyMetadata((string)null, (d, _) => Update(d as TextBlock)));

        private static readonly DependencyProperty IdleProperty =
            DependencyProperty.RegisterAttached("Idle", typeof(IdleLook), typeof(StatusFooter), new PropertyMetadata());

        private static void OnTrackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock text = d as TextBlock;
            if (text == null) return;
            if ((bool)e.NewValue)
            {
                // Binding Text into a private slot turns every Text change into a property-changed
                // callback, with no event handler to unhook later.
                BindingOperations.SetBinding(text, WatchedTextProperty,
                    new Binding { Source = text, Path = new PropertyPath(TextBlock.TextProperty), Mode = BindingMode.OneWay });
            }
            else
            {
                // Dropping the binding stops re-evaluation; the Update below still restores the
                // idle look if the text had left it busy.
                BindingOperations.ClearBinding(text, WatchedTextProperty);
            }

            Update(text);
        }

        /// <summary>
        /// Busy wins over tracking: an explicit Busy=true keeps the busy look whatever the text
        /// says, and the look changes only on an idle/busy transition, so repeated busy updates
        /// leave it alone.
        /// </summary>
        private static void Update(TextBlock text)
        {
            if (text == null) return;
            bool busy = GetBusy(text) || (GetTrack(text) && StatusFooterText.LooksBusy(text.Text));
            IdleLook idle = (IdleLook)text.GetValue(IdleProperty);

            // The idle look is captured only once, on the idle-to-busy edge; capturing again while
            // busy would record the enlarged size and restoring would then never shrink it.
            if (busy && idle == null)
            {
                idle = IdleLook.Capture(text);
                text.SetValue(IdleProperty, idle);
                // Grows from the effective size rather than the local value, so an inherited 12
                // becomes 15 even when no local FontSize was set.
                text.FontSize = idle.FontSizeValue + BusyFontIncrease;
                text.FontWeight = FontWeights.SemiBold;
                text.SetResourceReference(TextBlock.ForegroundProperty, BusyBrushKey);
            }
            else if (!busy && idle != null)
            {
                // Cleared before restoring so the slot reads idle again, and the next busy edge
                // captures afresh.
                text.ClearValue(IdleProperty);
                idle.Restore(text);
            }
        }

        /// <summary>
        /// Holds what the element looked like before the first busy edge; it lives in IdleProperty
        /// only while busy, so null there means idle.
        /// </summary>
        private sealed class IdleLook
        {
            public double FontSizeValue;
            private object _fontSize, _fontWeight, _foreground, _foregroundKey;

            public static IdleLook Capture(TextBlock text)
            {
                IdleLook look = new IdleLook
                {
                    FontSizeValue = text.FontSize,
                    _fontSize = text.ReadLocalValue(TextBlock.FontSizeProperty),
                    _fontWeight = text.ReadLocalValue(TextBlock.FontWeightProperty),
                    _foreground = text.ReadLocalValue(TextBlock.ForegroundProperty),
                };
                // A local value that is neither a Brush nor a data binding is taken to be a resource
                // reference; re-binding its key on restore keeps theme switches working, where
                // writing the captured value back would not.
                if (look._foreground != DependencyProperty.UnsetValue && !(look._foreground is System.Windows.Media.Brush)
                    && !(look._foreground is BindingExpressionBase))
                {
                    // When the key cannot be read, the muted brush key stands in so the restored
                    // text still follows the theme.
                    look._foregroundKey = ResourceKeyOf(look._foreground) ?? FallbackBrushKey;
                }
                return look;
            }

            public void Restore(TextBlock text)
            {
                Put(text, TextBlock.FontSizeProperty, _fontSize);
                Put(text, TextBlock.FontWeightProperty, _fontWeight);
                if (_foregroundKey != null)
                {
                    text.SetResourceReference(TextBlock.ForegroundProperty, _foregroundKey);
                }
                else if (_foreground is BindingExpressionBase binding)
                {
                    BindingOperations.SetBinding(text, TextBlock.ForegroundProperty, binding.ParentBindingBase);
                }
                else
                {
                    Put(text, TextBlock.ForegroundProperty, _foreground);
                }
            }

            private static void Put(TextBlock text, DependencyProperty property, object local)
            {
                // UnsetValue means there was no local value; clearing lets style or inherited
                // values show again instead of pinning the default.
                if (local == DependencyProperty.UnsetValue) text.ClearValue(property);
                else text.SetValue(property, local);
            }

            // The resource reference expression type is not public; read its ResourceKey
            // by reflection.
            private static object ResourceKeyOf(object expression)
            {
                // Any reflection failure just yields null, so capture falls back to the muted key
                // rather than throwing out of a property callback.
                try
                {
                    System.Reflection.PropertyInfo prop = expression.GetType().GetProperty(
                        "ResourceKey", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    return prop == null ? null : prop.GetValue(expression, null);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>Pure recognition logic of the text-driven heuristic (header doc: StatusFooter).</summary>
    internal static class StatusFooterText
    {
        // Busy = the line announces work in progress: ends in an ellipsis, optionally with an
        // "(N of M)"/"(N / M)" progress count. Deliberately NOT "…%" — an end
        // state such as "Backup: 100% complete" must read as done.
        private static readonly Regex Running = new Regex(@"(\u2026|\.\.\.)\s*(\(\s*[\d,]+\s*(of|/)\s*[\d,]+\s*\))?\s*$",
            RegexOptions.CultureInvariant);

        public static bool LooksBusy(string text)
        {
            // Blank or null text is always idle, so clearing the footer ends the busy look.
            return !string.IsNullOrWhiteSpace(text) && Running.IsMatch(text);
        }
    }
}
