// Stand-in for Unity.Licensing.Logging.Log4Net (Unity's log4net wrapper, not served): hands the work to the log4net package.
using System;
using log4net.Core;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Logging.Log4Net
{
    /// <summary>
    /// Passes Microsoft.Extensions.Logging messages to a log4net logger.
    /// </summary>
    internal class Log4NetLogger : ILogger
    {
        private readonly log4net.Core.ILogger m_Logger;

        public Log4NetLogger(log4net.Core.ILogger logger)
        {
            m_Logger = logger;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            var level = ToLevel(logLevel);
            return level != null && m_Logger.IsEnabledFor(level);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            m_Logger.Log(typeof(Log4NetLogger), ToLevel(logLevel), formatter(state, exception), exception);
        }

        private static Level ToLevel(LogLevel logLevel)
        {
            return logLevel switch
            {
                LogLevel.Trace => Level.Trace,
                LogLevel.Debug => Level.Debug,
                LogLevel.Information => Level.Info,
                LogLevel.Warning => Level.Warn,
                LogLevel.Error => Level.Error,
                LogLevel.Critical => Level.Fatal,
                _ => null,
            };
        }
    }
}
