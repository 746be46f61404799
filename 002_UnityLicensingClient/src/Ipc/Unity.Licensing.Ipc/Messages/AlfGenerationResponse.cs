/*
 * Response message whose only own field is a FilePath string.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class AlfGenerationResponse : Response
    {
        public string FilePath { get; set; }
    }
}
