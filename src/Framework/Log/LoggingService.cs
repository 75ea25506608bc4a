/*
 * Holds one process-wide listener, which stays null until some code assigns it.
 */
namespace APIUpdater.Framework.Log
{
    public static class LoggingService
    {
        public static IAPIUpdaterListener DefaultListener { get; set; }
    }
}
