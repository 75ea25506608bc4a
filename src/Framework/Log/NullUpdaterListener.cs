/*
 * Discards every message, and WillLog is false for every level, so callers can skip building text.
 */
namespace APIUpdater.Framework.Log
{
    public class NullUpdaterListener : IAPIUpdaterListener
    {
        public void Log(LogLevel level, string message, params object[] args)
        {
        }

        public bool WillLog(LogLevel level)
        {
            return false;
        }
    }
}
