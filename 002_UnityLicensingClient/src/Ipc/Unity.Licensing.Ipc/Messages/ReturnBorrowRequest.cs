/*
 * Request carrying a LeaseToken string and an IsFloatingFallbackRequired flag.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnBorrowRequest : Message
    {
        public string LeaseToken { get; set; }
        public bool IsFloatingFallbackRequired { get; set; }
    }
}
