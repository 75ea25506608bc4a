using System;

namespace APIUpdater.Framework.Util
{
    public static class StringExtensions
    {
        public static string Unquote(this string str)
        {
            if (str.Length >= 2 && str[0] == '"' && str[str.Length - 1] == '"')
                return str.Substring(1, str.Length - 2);
            return str;
        }

        /// <summary>
        /// True when a folder or file in the path is one the engine ignores: hidden (leading '.'),
        /// backup (trailing '~'), named cvs, or a .tmp file.
        /// </summary>
        public static bool IsUnityIgnoredAsset(this ReadOnlySpan<char> path)
        {
            if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var range in path.SplitAny('/', '\\'))
            {
                var segment = path[range];
                if (segment.IsEmpty || segment.SequenceEqual(".") || segment.SequenceEqual(".."))
                    continue;
                if (segment[0] == '.' || segment[segment.Length - 1] == '~' || segment.Equals("cvs", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
