using System;

namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Writes each message at or below its level to the console.
    /// </summary>
    public class ConsoleUpdaterListener : IAPIUpdaterListener
    {
        private readonly LogLevel level;

        public ConsoleUpdaterListener(LogLevel level)
        {
            this.level = level;
        }

        public void Log(LogLevel messageLevel, string message, params object[] args)
        {
            if (!WillLog(messageLevel))
                return;

            // Many callers pass interpolated text that may hold braces, so it is formatted only
            // when arguments are given.
            var text = args != null && args.Length > 0 ? string.Format(message, args) : message;
            Console.Out.WriteLine($"{messageLevel}: {text}");
        }

        public bool WillLog(LogLevel messageLevel)
        {
            return messageLevel <= level;
        }
    }
}
