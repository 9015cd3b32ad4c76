/*
 * Decides whether typing a space while the completion list is open may commit the highlighted
 * item. SpaceMayCommit rejects in a fixed order: blank typed text, a multi-word item when the
 * typed text has no space, an item that IsWordStartMatch does not accept, and typed text that
 * SqlIdentifierQuoting reports as reserved but that differs from the item's bare name. BareName
 * supplies the segment after the last dot for that last check.
 */
namespace EvraTor.IntelliSense
{
    internal static class CompletionCommitRules
    {
        /// <summary>
        /// 正常输入时：
        /// 只允许匹配对象/表达式开头，不允许“单词内部中段匹配”。
        ///
        /// 例如：
        /// s -> 允许 Selection / SelectionEnd
        /// trend -> 允许 Trendlines
        /// </summary>
        public static bool IsWordStartMatch(string typed, string displayText, string filterText)
        {
            // Empty or null typed text never counts as a match, so SpaceMayCommit cannot pass with
            // nothing typed.
            if (string.IsNullOrEmpty(typed))
                return false;

            string display = displayText ?? string.Empty;

            if (display.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
                return true;

            // A qualified item such as "dbo.Selection" also matches at its last segment, so typed
            // "sel" is accepted there.
            int lastDot = display.LastIndexOf('.');
            if (lastDot >= 0)
            {
                string suffix = display.Substring(lastDot + 1);
                if (suffix.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Filter terms are split on single spaces with empty entries dropped; for filter text
            // "ALTER DATABASE", typed "data" matches the second term.
            string[] filterTerms = (filterText ?? string.Empty).Split(
                new[] { ' ' },
                System.StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < filterTerms.Length; i++)
            {
                if (filterTerms[i].StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 判断空格键是否允许当前补全继续存在。
        ///
        /// 重点：
        /// 多词/含空格的补全项，一定不允许因为空格被提交，
        /// 必须至少输入到补全项中的某个空格位置附近。
        ///
        /// 例如：
        /// display = "ALTER DATABASE"
        /// typed = "alter "  => 允许继续
        /// typed = "alter"   => 不允许，继续隐藏
        /// typed = "alter d" => 允许继续
        /// </summary>
        public static bool SpaceMayCommit(string typed, string displayText, string filterText)
        {
            if (typed == null)
                typed = string.Empty;

            string display = displayText ?? string.Empty;

            // Whitespace-only input counts as nothing typed.
            if (typed.Trim().Length == 0)
                return false;

            // Both checks only look for a plain space character, not tabs or other whitespace.
            bool displayIsMultiWord = display.IndexOf(' ') >= 0;
            bool typedContainsSpace = typed.IndexOf(' ') >= 0;

            // 例如 display = "ALTER DATABASE"，typed = "alter"
            // 这里直接禁止空格提交。
            if (displayIsMultiWord && !typedContainsSpace)
                return false;

            // 必须是正常前缀匹配。
            if (!IsWordStartMatch(typed, display, filterText))
                return false;

            // 保留字特殊处理：
            // 例如 typed = "select "
            // 但补全项不是保留单词 SELECT 本体，而是 SelectionEnd / Selection.End 这种对象，
            // 则空格应该无效，不允许继续隐藏。
            if (SqlIdentifierQuoting.IsReservedKeyword(typed) &&
                !string.Equals(BareName(display), typed, System.StringComparison.OrdinalIgnoreCase))
            {
                // For example, if typed "select" is reserved and the display is "SelectionEnd",
                // BareName returns "SelectionEnd", which is not equal to "select", so the space
                // does not commit.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the text after the last dot, or the whole string if there is none: "dbo.Orders"
        /// gives "Orders", and "dbo." gives an empty string.
        /// </summary>
        private static string BareName(string display)
        {
            int lastDot = display.LastIndexOf('.');
            return lastDot >= 0 ? display.Substring(lastDot + 1) : display;
        }
    }
}
