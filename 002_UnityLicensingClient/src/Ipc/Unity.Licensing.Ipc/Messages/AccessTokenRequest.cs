/*
 * Request message handing over a token Value together with its Expiration.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class AccessTokenRequest : Message
    {
        public string Value { get; set; }
        public double Expiration { get; set; }
    }
}
