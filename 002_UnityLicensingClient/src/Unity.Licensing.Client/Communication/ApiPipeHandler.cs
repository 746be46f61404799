/*
 * Handles one API request received on a pipe. It deserializes the raw bytes into a message, uses
 * the controller mapper to pick a controller by the message's type, and writes the serialized
 * response back through the base class's SendMessage. Every path ends in a single SendResponse
 * call, including parse failures and payloads that are not a Message. SendResponse records the
 * response on the analytics span and disposes the span. Errors become "ApiErrorResponse" responses
 * carrying an IpcResponseCode, and CreateErrorResponse logs each one as it is built. Only a
 * failure to send the bytes escapes, as an IOException.
 */
using System;
using System.IO;
using System.Text;

using Microsoft.Extensions.Logging;

using Unity.Licensing.Client.Analytics;
using AnalyticEvents = Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication
{
    internal class ApiPipeHandler : PipeHandler
    {
        private readonly ISerializer m_Serializer;
        private readonly IControllerMapper m_ControllerMapper;

        public ApiPipeHandler(ILogger logger, Stream pipeStream, ISerializer serializer, IControllerMapper controllerMapper)
            : base(logger, pipeStream)
        {
            // A null serializer fails construction at once; the controller mapper is stored as
            // given.
            m_Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            m_ControllerMapper = controllerMapper;
        }

        public override void HandleRequest(byte[] messageBytes)
        {
            // The span is opened before parsing, so requests that fail to deserialize are measured
            // too.
            using var ipcSpan = LicensingClientAnalytics.IpcRequestSpan();

            object deserialized;
            try
            {
                deserialized = m_Serializer.Deserialize(messageBytes, 0, messageBytes.Length);
            }
            catch (Exception e)
            {
                // We want to return a 415 (unsupported media type)
                var errorMessage = $"Unable to parse request message: {Encoding.UTF8.GetString(messageBytes)}";
                // The raw bytes are decoded as UTF-8 into the status text, so the log shows
                // exactly what arrived.
                var badRequest = CreateErrorResponse(IpcResponseCode.UnknownMediaType, errorMessage, e);

                // No message is available here, so the reply goes out under the request type
                // "UnknownRequest" and carries no Id.
                SendResponse("UnknownRequest", badRequest, ipcSpan);
                return;
            }

            // Deserialization can succeed yet produce an object that is not a Message; that case
            // falls through to the error reply at the end.
            if (deserialized is Message typedMessage)
            {
                // The level check avoids building the log arguments when debug logging is off.
                if (m_Log.IsEnabled(LogLevel.Debug))
                    m_Log.LogDebug("REQ-{RequestNumber} | ID-{Id} | Received {RequestType} from {UserAgent}", RequestNumber, typedMessage.Id, typedMessage.MessageType, PipeContext.UserAgent);

                ipcSpan.SetRequestName(typedMessage.MessageType);
                Response response = InvokeControllerHandleRequest(typedMessage);
                // The reply carries the same Id as the request it answers, whichever path produced
                // it.
                response.Id = typedMessage.Id;
                SendResponse(typedMessage, response, ipcSpan);
                return;
            }

            var noController = CreateErrorResponse(IpcResponseCode.UnknownMediaType, "Unable to parse request message", null);
            SendResponse("UnknownRequest", noController, ipcSpan);
        }

        private void SendResponse(Message message, Response response, AnalyticEvents.IpcRequestSpan ipcRequestSpan)
        {
            SendResponse(message.MessageType, response, ipcRequestSpan);
        }

        /// <summary>
        /// The response is serialized first. If that throws, it is replaced by an
        /// UnsupportedSerialization error, and that error is serialized instead without a second
        /// catch. Whether sending succeeds or fails, the finally block stores the final response on
        /// the span and disposes the span.
        /// </summary>
        private void SendResponse(string requestType, Response response, AnalyticEvents.IpcRequestSpan ipcRequestSpan)
        {
            byte[] responseBytes;
            // The code is captured before serializing, so the error text in the catch can quote
            // the original response's code.
            var responseCode = response.ResponseCode;
            try
            {
                responseBytes = m_Serializer.Serialize(response);
            }
            catch (Exception serializeException)
            {
                var errorMessage = $"An unexpected error occurred while serializing the {requestType} response ([{responseCode}] {response.ResponseStatus})";
                response = CreateErrorResponse(IpcResponseCode.UnsupportedSerialization, errorMessage, serializeException);
                responseCode = response.ResponseCode;
                responseBytes = m_Serializer.Serialize(response);
            }

            m_Log.LogInformation("REQ-{RequestNumber} | Sending {response.MessageType} for request {RequestType} from {PipeContext.UserAgent} (LocalIPC/{PipeContext.ProtocolVersion}) [{ResponseCode}]:  {ResponseStatus}", RequestNumber, response.MessageType, requestType, PipeContext.UserAgent, PipeContext.ProtocolVersion, responseCode, response.ResponseStatus);

            try
            {
                SendMessage(responseBytes);
            }
            catch (Exception sendException)
            {
                var errorMessage = $"An unexpected error occurred while sending the {requestType} response ([{responseCode}] {response.ResponseStatus})";
                // This NotSent response is never written to the pipe; it reaches the span only
                // through the finally block below.
                response = CreateErrorResponse(IpcResponseCode.NotSent, errorMessage, sendException);

                throw new IOException(errorMessage, sendException);
            }
            finally
            {
                ipcRequestSpan.SetResponse(response);
                ipcRequestSpan.Dispose();
            }
        }

        /// <summary>
        /// Never throws for controller problems; it always returns a Response. A blank type gives
        /// BadRequest, and a null controller gives NoResponse. An ApiException yields its own
        /// ErrorResponse, and any other exception gives UnexpectedError.
        /// </summary>
        internal Response InvokeControllerHandleRequest<TMessage>(TMessage requestMessage)
            where TMessage : Message
        {
            var messageType = requestMessage.MessageType;
            if (string.IsNullOrWhiteSpace(messageType))
            {
                return CreateErrorResponse(
                    IpcResponseCode.BadRequest,
                    "Invalid request type: " + messageType);
            }

            try
            {
                // The mapper receives the pipe context along with the type, so the choice of
                // controller can depend on the connection.
                var controller = m_ControllerMapper.GetController(messageType, PipeContext);
                if (controller == null)
                {
                    return CreateErrorResponse(
                        IpcResponseCode.NoResponse,
                        "No controller found for processing request of type: " + messageType);
                }

                var response = controller.HandleRequest(requestMessage);
                return response;
            }
            catch (ApiException apiException)
            {
                return apiException.ErrorResponse;
            }
            catch(Exception generalException)
            {
                return CreateErrorResponse(IpcResponseCode.UnexpectedError, "An unexpected error occurred while processing the request", generalException);
            }
        }

        /// <summary>
        /// Logs at error level, passing the code twice. For example, one enum value is printed once
        /// as its number (format D) and once as its name (format G).
        /// </summary>
        private Response CreateErrorResponse(IpcResponseCode responseCode, string responseStatus, Exception exception = null)
        {
            m_Log.LogError(exception, "REQ-{RequestNumber} | Unable to process IPC message from {PipeContext.UserAgent} (Protocol {PipeContext.ProtocolVersion}): [{ResponseCode:D} {ResponseCodeText:G}] {ResponseStatus}", RequestNumber, PipeContext.UserAgent, PipeContext.ProtocolVersion, responseCode, responseCode, responseStatus);

            return new Response("ApiErrorResponse")
            {
                ResponseCode = (int)responseCode,
                ResponseStatus = responseStatus
            };
        }
    }
}
