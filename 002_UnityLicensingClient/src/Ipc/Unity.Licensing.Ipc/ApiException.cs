using System;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Thrown by a controller to answer the request with an error response.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int responseCode, string message)
            : base(message)
        {
            ErrorResponse = new Response("ApiErrorResponse")
            {
                ResponseCode = responseCode,
                ResponseStatus = message
            };
        }

        public Response ErrorResponse { get; }
    }
}
