/*
 * Plain data item: an Id with an int StatusCode and Message.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class SubStatus
    {
        public string Id { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
