using System.Threading.Tasks;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Runs the job selected by the command line: a one-shot command or the pipe server.
    /// </summary>
    public interface IExecutor
    {
        Task<ExitCode> RunAsync();
    }
}
