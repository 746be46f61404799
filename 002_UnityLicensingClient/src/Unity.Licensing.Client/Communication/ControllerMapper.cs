/*
 * Adapts a delegate to IControllerMapper: GetController calls the function passed to the
 * constructor with the message type and pipe context, and returns whatever it yields, including
 * null.
 */
using System;
using Unity.Licensing.Client.Communication.Controllers;

namespace Unity.Licensing.Client.Communication
{
    class ControllerMapper : IControllerMapper
    {
        public ControllerMapper(Func<string, IPipeContext, IController> controllerMapper)
        {
            m_ControllerMapper = controllerMapper;
        }

        public IController GetController(string messageType, IPipeContext pipeContext)
        {
            return m_ControllerMapper(messageType, pipeContext);
        }

        Func<string, IPipeContext, IController> m_ControllerMapper;
    }
}
