using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Scans spec text outside of angle brackets, parentheses and square brackets (assembly names,
    /// array suffixes), where a separator belongs to the outermost level.
    /// </summary>
    internal static class SpecText
    {
        public static int IndexOfTopLevel(string text, char value, bool last = false)
        {
            var found = -1;
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (depth == 0 && c == value)
                {
                    found = i;
                    if (!last)
                        return found;
                }

                if (c == '<' || c == '(' || c == '[')
                    depth++;
                else if (c == '>' || c == ')' || c == ']')
                    depth--;
            }

            return found;
        }

        public static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            var rest = text;
            for (var index = IndexOfTopLevel(rest, separator); index >= 0; index = IndexOfTopLevel(rest, separator))
            {
                parts.Add(rest.Substring(0, index).Trim());
                rest = rest.Substring(index + 1);
            }

            rest = rest.Trim();
            if (rest.Length > 0 || parts.Count > 0)
                parts.Add(rest);
            return parts;
        }

        /// <summary>
        /// Splits "Name&lt;A, B&gt;" into "Name" and its arguments; text with no argument list gives
        /// an empty list.
        /// </summary>
        public static string SplitGenericArguments(string text, out List<string> arguments)
        {
            arguments = new List<string>();
            var open = IndexOfTopLevel(text, '<');
            if (open < 0 || !text.EndsWith(">"))
                return text;

            arguments = SplitTopLevel(text.Substring(open + 1, text.Length - open - 2), ',');
            return text.Substring(0, open);
        }
    }
}
