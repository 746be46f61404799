/*
 * Plain per-seat result: a SeatId with an int StatusCode and Message.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class SeatManagementResult
    {
        public string SeatId { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
