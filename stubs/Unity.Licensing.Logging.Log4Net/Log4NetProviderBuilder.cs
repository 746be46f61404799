// Stand-in for Unity.Licensing.Logging.Log4Net (Unity's log4net wrapper, not served): hands the work to the log4net package.
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace Unity.Licensing.Logging.Log4Net
{
    /// <summary>
    /// Sets up the appenders of one log4net repository and makes logger providers writing to it.
    /// </summary>
    public class Log4NetProviderBuilder
    {
        private readonly string m_RepositoryName;
        private readonly List<IAppender> m_Appenders = new List<IAppender>();

        public Log4NetProviderBuilder(string repositoryName)
        {
            m_RepositoryName = repositoryName;
        }

        /// <summary>
        /// Logs to <paramref name="path"/>, rolled over at <paramref name="maxSizeMb"/> MB keeping <paramref name="maxBackups"/> old files.
        /// The file is opened per write, so several processes can share it.
        /// </summary>
        public Log4NetProviderBuilder WithRollingFile(string path, string pattern, int maxSizeMb, int maxBackups)
        {
            var appender = new RollingFileAppender
            {
                File = path,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = maxSizeMb + "MB",
                MaxSizeRollBackups = maxBackups,
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = CreateLayout(pattern),
            };
            appender.ActivateOptions();
            m_Appenders.Add(appender);
            return this;
        }

        /// <summary>
        /// Logs to the console, coloured by level.
        /// </summary>
        public Log4NetProviderBuilder WithColoredConsole(string pattern)
        {
            var appender = new ManagedColoredConsoleAppender { Layout = CreateLayout(pattern) };
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Fatal, ForeColor = ConsoleColor.Magenta });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Error, ForeColor = ConsoleColor.Red });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Warn, ForeColor = ConsoleColor.Yellow });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Debug, ForeColor = ConsoleColor.Gray });
            appender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = Level.Trace, ForeColor = ConsoleColor.DarkGray });
            appender.ActivateOptions();
            m_Appenders.Add(appender);
            return this;
        }

        public ILoggerFactory ToLoggerFactory()
        {
            return new LoggerFactory(new[] { Build() });
        }

        /// <summary>
        /// (Re)configures the repository with the appenders given so far; a repository of the same name
        /// made earlier in this process is reset first, which closes its appenders.
        /// </summary>
        internal ILoggerProvider Build()
        {
            GlobalContext.Properties["pid"] = Environment.ProcessId;

            var repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == m_RepositoryName)
                             ?? LogManager.CreateRepository(m_RepositoryName);
            repository.ResetConfiguration();
            BasicConfigurator.Configure(repository, m_Appenders.ToArray());
            // Levels are filtered by Microsoft.Extensions.Logging; log4net lets everything through.
            ((Hierarchy)repository).Root.Level = Level.All;

            return new Log4NetProvider(m_RepositoryName);
        }

        private static PatternLayout CreateLayout(string pattern)
        {
            var layout = new PatternLayout(pattern);
            layout.ActivateOptions();
            return layout;
        }
    }
}
