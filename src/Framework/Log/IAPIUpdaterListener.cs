/*
 * Log sink; WillLog tells whether a message of that level would be written.
 */
namespace APIUpdater.Framework.Log
{
    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message, params object[] args);

        bool WillLog(LogLevel level);
    }
}
