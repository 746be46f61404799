/*
 * Request message with two strings: a FilePath and a UnityVersion.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class AlfGenerationRequest : Message
    {
        public string FilePath { get; set; }
        public string UnityVersion { get; set; }
    }
}
