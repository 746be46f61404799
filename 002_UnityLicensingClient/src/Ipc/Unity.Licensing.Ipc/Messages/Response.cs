/*
 * Base response carrying a numeric code and status text; the string constructor overrides the
 * class-name MessageType, as ApiException does.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class Response : Message
    {
        public Response()
        {
        }

        public Response(string messageType)
        {
            MessageType = messageType;
        }

        public int ResponseCode { get; set; }

        public string ResponseStatus { get; set; }
    }
}
