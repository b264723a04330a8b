using AbLog.Commons.Interfaces;
using System;
using System.Collections.Generic;

namespace Controller.Helpers
{
    /// <summary>
    /// Convenience extensions for <see cref="AbLog"/> to log each unique message only once
    /// within <see cref="_defaultTimeToReset"/>. After a message is not logged for more than
    /// <see cref="_defaultTimeToReset"/>, it may be logged again. When the message is logged again
    /// after <see cref="_defaultTimeToReset"/>, the counter of suppressed same repeated logs is appended to the message.
    /// </summary>
    public static class AbLogOnceExtensions
    {
        public static readonly TimeSpan _defaultTimeToReset = TimeSpan.FromMinutes(5);
        static readonly Dictionary<string, LogOnceEntry> _storage = new Dictionary<string, LogOnceEntry>(StringComparer.OrdinalIgnoreCase);
        static readonly object _syncObj = new object();

        static void LogOnceHelper(Action<string, Exception> logMethod, string logId, string message, Exception ex)
        {
            if (logMethod == null)
            {
                return;
            }

            if (CheckShouldLog(logId, out var timesLogged))
            {
                string suffix = timesLogged > 0 ? string.Format(Controller.Resources.LogIdSuppressedTimes, timesLogged) : string.Empty;
                logMethod($"{message}{suffix}", ex);
            }
        }

        /// <summary>
        /// Logs a message one time. Subsequent calls with the same log id are suppressed.
        /// </summary>
        /// <param name="log">A log instance</param>
        /// <param name="logId">An unique id of the log message</param>
        /// <param name="message">The log message</param>
        /// <param name="ex">The exception</param>
        public static void DebugOnce(this IAbLog log, string logId, string message, Exception ex = null)
        {
            if (log == null)
            {
                return;
            }

            LogOnceHelper(log.Debug, logId, message, ex);
        }

        /// <summary>
        /// Logs a message one time. Subsequent calls with the same log id are suppressed.
        /// </summary>
        /// <param name="log">A log instance</param>
        /// <param name="logId">An unique id of the log message</param>
        /// <param name="message">The log message</param>
        /// <param name="ex">The exception</param>
        public static void InfoOnce(this IAbLog log, string logId, string message, Exception ex = null)
        {
            if (log == null)
            {
                return;
            }

            LogOnceHelper(log.Info, logId, message, ex);
        }

        /// <summary>
        /// Logs a message one time. Subsequent calls with the same log id are suppressed.
        /// </summary>
        /// <param name="log">A log instance</param>
        /// <param name="logId">An unique id of the log message</param>
        /// <param name="message">The log message</param>
        /// <param name="ex">The exception</param>
        public static void WarnOnce(this IAbLog log, string logId, string message, Exception ex = null)
        {
            if (log == null)
            {
                return;
            }

            LogOnceHelper(log.Warn, logId, message, ex);
        }

        /// <summary>
        /// Logs a message one time. Subsequent calls with the same log id are suppressed.
        /// </summary>
        /// <param name="log">A log instance</param>
        /// <param name="logId">An unique id of the log message</param>
        /// <param name="message">The log message</param>
        /// <param name="ex">The exception</param>
        public static void ErrorOnce(this IAbLog log, string logId, string message, Exception ex = null)
        {
            if (log == null)
            {
                return;
            }

            LogOnceHelper(log.Error, logId, message, ex);
        }

        /// <summary>
        /// Logs a message one time. Subsequent calls with the same log id are suppressed.
        /// </summary>
        /// <param name="log">A log instance</param>
        /// <param name="logId">An unique id of the log message</param>
        /// <param name="message">The log message</param>
        /// <param name="ex">The exception</param>
        public static void FatalOnce(this IAbLog log, string logId, string message, Exception ex = null)
        {
            if (log == null)
            {
                return;
            }

            LogOnceHelper(log.Fatal, logId, message, ex);
        }

        static bool CheckShouldLog(string logId, out int timesLogged)
        {
            lock (_syncObj)
            {
                DateTime now = AbCommons.Helpers.DateTimeProvider.UtcNow;
                timesLogged = 0;

                if (_storage.TryGetValue(logId, out LogOnceEntry entry))
                {
                    // Log only once if logId was logged less than x minutes ago
                    if (now - entry.LastLogged < _defaultTimeToReset)
                    {
                        entry.Counter++;
                        return false;
                    }

                    timesLogged = entry.Counter;
                    entry.LastLogged = now;
                    entry.Counter = 0;
                    return true;
                }

                _storage[logId] = new LogOnceEntry(now);
            }

            return true;
        }

        /// <summary>
        /// Resets all stored log entries
        /// </summary>
        public static void ResetAll() 
        {
            lock(_syncObj)
            {
                _storage.Clear();
            }
        }

        /// <summary>
        /// Resets the specific log id
        /// </summary>
        /// <param name="logId">The log ID to reset</param>
        public static void Reset(string logId)
        {
            lock (_syncObj)
            {
                _storage.Remove(logId);
            }
        }
    }

    public sealed class LogOnceEntry
    {
        public LogOnceEntry(DateTime lastLogged)
        {
            LastLogged = lastLogged;
            Counter = 0;
        }

        public DateTime LastLogged { get; set; }
        public int Counter { get; set; }
    }
}
