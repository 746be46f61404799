using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// Downloads the floating and borrowed license files from the licensing server.
    /// </summary>
    public interface IReplicationService
    {
        bool TryInitialize(out string errorMessage);

        Task<bool> Replicate();
    }
}
