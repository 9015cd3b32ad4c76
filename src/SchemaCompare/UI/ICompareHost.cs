using System;
using System.Windows;
using System.Windows.Media;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>What the compare view needs from the program it is shown in.</summary>
    public interface ICompareHost
    {
        CompareSettings Settings { get; }

        /// <summary>Whether the host has a theme of its own for the view to switch.</summary>
        bool HasThemeSwitch { get; }

        /// <summary>"light", "dark" or "ssms".</summary>
        string ThemeMode { get; set; }

        /// <summary>Where the theme in force comes from, for the switch's tooltip.</summary>
        string ThemeSource { get; }

        event EventHandler ThemeChanged;

        /// <summary>
        /// Readies a database side for scripting; false with a null failure when the user
        /// cancelled, with a message when it failed.
        /// </summary>
        bool PrepareDatabase(Window owner, string path, string server, out string failure);

        string ConnectionStringFor(string server, string database);

        /// <summary>An mssql://server/database the user picked, or null.</summary>
        string ChooseDatabase(Window owner, string startFrom);

        void OpenFile(string path);

        Brush GetBrush(string key);
    }

    public static class CompareHost
    {
        /// <summary>Set by the program before it creates a view.</summary>
        public static ICompareHost Current { get; set; }
    }
}
