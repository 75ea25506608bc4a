/*
 * Listener that keeps every message in an in-memory list, formatted with its arguments and
 * ignoring the level. Callers can read the messages back, clear them, or print them joined with
 * CRLF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Core
{
    public class ReplayListener : IAPIUpdaterListener, IDisposable
    {
        private IList<string> log = new List<string>();
        private IList<string> console = new List<string>();

        void IAPIUpdaterListener.Log(LogLevel level, string message, params object[] args)
        {
            log.Add(string.Format(message, args));
        }

        /// <summary>
        /// Returning true makes callers that check WillLog send messages of every level.
        /// </summary>
        public bool WillLog(LogLevel level)
        {
            return true;
        }

        public IEnumerable<string> Log { get { return log; } }

        public void Reset()
        {
            log.Clear();
        }

        public IEnumerable<string> Console { get { return console; } }

        public override string ToString()
        {
            return string.Join("\r\n", Log);
        }

        public void Dispose()
        { }
    }
}
