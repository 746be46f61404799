using Unity.Licensing.Client.Communication.Controllers;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Finds the controller that answers a request type.
    /// </summary>
    public interface IControllerMapper
    {
        IController GetController(string messageType, IPipeContext pipeContext);
    }
}
