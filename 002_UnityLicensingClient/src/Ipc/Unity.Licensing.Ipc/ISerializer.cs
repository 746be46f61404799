namespace Unity.Licensing.Ipc
{
    public interface ISerializer
    {
        byte[] Serialize(object message);

        /// <summary>
        /// Reads one message and returns it as the concrete message class its MessageType names.
        /// Throws when the bytes are not such a message.
        /// </summary>
        object Deserialize(byte[] bytes, int index, int length);
    }
}
