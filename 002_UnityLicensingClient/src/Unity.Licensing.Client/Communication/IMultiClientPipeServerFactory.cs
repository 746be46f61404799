namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Creates a pipe server listening on the given pipe name.
    /// </summary>
    public interface IMultiClientPipeServerFactory<TServer>
    {
        TServer Create(string pipeName, int maxConnections = 20);
    }
}
