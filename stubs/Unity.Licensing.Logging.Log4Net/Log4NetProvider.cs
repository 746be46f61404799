// Stand-in for Unity.Licensing.Logging.Log4Net (Unity's log4net wrapper, not served): hands the work to the log4net package.
using log4net;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Logging.Log4Net
{
    /// <summary>
    /// Makes a log4net-backed logger per category, in one repository.
    /// </summary>
    internal class Log4NetProvider : ILoggerProvider
    {
        private readonly string m_RepositoryName;

        public Log4NetProvider(string repositoryName)
        {
            m_RepositoryName = repositoryName;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new Log4NetLogger(LogManager.GetLogger(m_RepositoryName, categoryName).Logger);
        }

        public void Dispose()
        {
        }
    }
}
