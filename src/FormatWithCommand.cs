using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using EvraTor.Formatting;
using EvraTor.Settings;

namespace EvraTor
{
    /// <summary>
    /// "Format With…" plus one command per saved preset. Every preset command has a fixed ID
    /// (<see cref="PresetSlots"/> of them), so the settings can be edited any number of times
    /// after VS has built its command UI without the bindings going stale.
    /// </summary>
    internal sealed class FormatWithCommand
    {
        public const int FormatWithCommandId = 608;

        /// <summary>Preset <i>n</i> is <see cref="FormatPreset1CommandId"/> + <i>n</i>.</summary>
        public const int FormatPreset1CommandId = 609;

        /// <summary>How many fixed preset commands exist — more than this many presets
        /// cannot be run from a keystroke (the window still lists and runs all of them).</summary>
        public const int PresetSlots = 5;
        public const int UppercaseKeywordsCommandId = 624;
        public const int RemoveBracketsCommandId = 625;
        public const int InsertSemicolonsCommandId = 626;

        private const string Title = "Format With";

        /// <summary>One-click entries for the three rules people ask about on their own.</summary>
        private static readonly (int id, string title, FormatPreset rules)[] SingleRules =
        {
            (UppercaseKeywordsCommandId, "Uppercase Keywords",
                new FormatPreset { KeywordCase = CasingOption.Upper, FunctionCase = CasingOption.Upper }),
            (RemoveBracketsCommandId, "Remove Brackets", new FormatPreset { RemoveBrackets = true }),
            (InsertSemicolonsCommandId, "Insert Semicolons", new FormatPreset { AddSemicolons = true }),
        };

        private readonly AsyncPackage _package;

        private FormatWithCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            // FormatWithCommandId and the preset and rule IDs share FormatCommand's command set,
            // so they must not collide with the IDs it uses.
            commandService.AddCommand(new MenuCommand(ExecuteFormatWith,
                new CommandID(FormatCommand.CommandSet, FormatWithCommandId)));

            // fixed bindings: the entry list is loaded at clicking-time, so a preset added
            // after VS has built its command UI still resolves
            for (var slot = 0; slot < PresetSlots; slot++)
            {
                // A copy of the loop variable for each slot, so each lambda keeps its own index.
                var index = slot;
                commandService.AddCommand(new MenuCommand(
                    (s, e) => ExecutePreset(index),
                    new CommandID(FormatCommand.CommandSet, FormatPreset1CommandId + slot)));
            }

            foreach (var (id, title, rules) in SingleRules)
                commandService.AddCommand(new MenuCommand(
                    (s, e) => Apply(rules, title),
                    new CommandID(FormatCommand.CommandSet, id)));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory
                .SwitchToMainThreadAsync();

            // If the service is missing or is not an OleMenuCommandService, no commands are
            // registered and the menu entries do nothing.
            if (await package.GetServiceAsync(typeof(IMenuCommandService))
                is OleMenuCommandService commandService)
                new FormatWithCommand(package, commandService);
        }

        private void ExecuteFormatWith(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecuteFormatWith));

            var window = new FormatWithWindow();
            // Closing, Escape or the window's close box all leave DialogResult unset, so nothing
            // is formatted.
            if (window.ShowDialog() != true || window.Chosen == null)
                return;

            // a saved preset is remembered by name; a one-off run is just said to be "Format With"
            var title = string.IsNullOrEmpty(window.Chosen.Name)
                ? Title
                : Title + " \"" + window.Chosen.Name + "\"";
            Apply(window.Chosen, title);
        }

        private void ExecutePreset(int index)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ExecutePreset));

            // Read at execution time, not at registration, so presets saved or reordered in the
            // dialog apply straight away without a restart.
            var presets = EvraTorSettings.Load().GetFormatPresets();

            // An empty slot is reported on the status bar rather than running an empty preset.
            if (index >= presets.Count)
            {
                FormatSelectionCommand.SetStatusBarText(
                    $"Format Preset {index + 1}: no preset saved in that slot — open " +
                    "EvraTor › Format With… to save one.");
                return;
            }

            Apply(presets[index], $"Format Preset {index + 1} \"{presets[index].Name}\"");
        }

        /// <summary>
        /// FormatterOptions are loaded on each run, so changes to the general formatter options
        /// reach the preset commands too.
        /// </summary>
        private void Apply(FormatPreset preset, string title) =>
            FormatSelectionCommand.Run(_package, title,
                (text, start, end) => PresetFormatter.Format(text, start, end, preset,
                    FormatterOptions.Load()));
    }
}
