/*
 * Response message adding one IsValid flag to the base response fields.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class SerialNumberValidationResponse : Response
    {
        public bool IsValid { get; set; }
    }
}
