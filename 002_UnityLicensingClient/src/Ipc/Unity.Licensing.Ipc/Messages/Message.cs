namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Base of every message sent over the IPC pipe. <see cref="MessageType"/> names the message's class
    /// and is what the receiver uses to pick the type (and the controller) of the message.
    /// </summary>
    public class Message
    {
        public Message()
        {
            MessageType = GetType().Name;
        }

        public string MessageType { get; set; }

        /// <summary>
        /// Id chosen by the client; a response carries the Id of the request it answers.
        /// </summary>
        public string Id { get; set; }
    }
}
