using System;
using System.IO;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        /// <summary>
        /// The level comes from the environment variable NAME_LOG_LEVEL (upper-cased name), holding
        /// a LogLevel name; when it is unset or unknown the default level is used.
        /// </summary>
        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name, LogLevel defaultLevel)
        {
            var value = Environment.GetEnvironmentVariable(name.ToUpperInvariant() + "_LOG_LEVEL");
            var level = Enum.TryParse(value, true, out LogLevel parsed) ? parsed : defaultLevel;
            return new ConsoleUpdaterListener(level);
        }

        public static string GetCachePathRoot()
        {
            return Path.Combine(Path.GetTempPath(), "AssemblyUpdater", "Cache");
        }
    }
}
