using System.IO.Pipes;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Creates the handler of a newly connected pipe.
    /// </summary>
    public interface IPipeHandlerFactory
    {
        /// <summary>
        /// Wraps the server end of a connected pipe in the connection that serves its requests.
        /// </summary>
        PipeConnection CreatePipeHandler(PipeStream serverStream);
    }
}
