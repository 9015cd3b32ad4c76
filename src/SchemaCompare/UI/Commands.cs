/*
 * Defines five routed UI commands for comparing and for moving between differences and objects.
 * Each one has display text, a name and this class as its owner. Menu items, buttons and key
 * bindings can raise them by reference, and a window's command bindings handle them.
 */
using System.Windows.Input;

namespace EvraTor.SchemaCompare.UI
{
    public static class Commands
    {
        public static readonly RoutedUICommand Compare =
            new RoutedUICommand("Compare", "Compare", typeof(Commands));

        public static readonly RoutedUICommand NextDifference =
            new RoutedUICommand("Next difference", "NextDifference", typeof(Commands));

        public static readonly RoutedUICommand PreviousDifference =
            new RoutedUICommand("Previous difference", "PreviousDifference", typeof(Commands));

        public static readonly RoutedUICommand NextObject =
            new RoutedUICommand("Next object", "NextObject", typeof(Commands));

        public static readonly RoutedUICommand PreviousObject =
            new RoutedUICommand("Previous object", "PreviousObject", typeof(Commands));
    }
}
