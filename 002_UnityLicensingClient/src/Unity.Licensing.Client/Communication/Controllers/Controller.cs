/*
 * Base for typed handlers: the untyped HandleRequest casts the incoming Message to TMessage and
 * forwards it, so a mismatched message throws InvalidCastException.
 */
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    public abstract class Controller<TMessage> : IController where TMessage : Message
    {
        public abstract Response HandleRequest(TMessage request);
        public Response HandleRequest(Message request) => HandleRequest((TMessage)request);
    }
}
