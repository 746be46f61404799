using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// Answers an IPC request.
    /// </summary>
    public interface IController
    {
        /// <summary>
        /// Must return a non-null Response, because the pipe handler stamps the request Id on it.
        /// </summary>
        Response HandleRequest(Message request);
    }
}
