/*
 * Response with no fields of its own; its MessageType alone identifies it.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnBorrowResponse : Response
    {
    }
}
