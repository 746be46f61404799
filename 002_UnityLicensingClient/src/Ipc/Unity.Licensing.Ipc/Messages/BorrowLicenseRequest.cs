/*
 * Request message whose single field is an integer Days count.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class BorrowLicenseRequest : Message
    {
        public int Days { get; set; }
    }
}
