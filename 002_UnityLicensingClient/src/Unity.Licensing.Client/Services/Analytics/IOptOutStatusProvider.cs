using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Analytics
{
    /// <summary>
    /// Gets the user's analytics opt-out status from Unity's services.
    /// </summary>
    public interface IOptOutStatusProvider
    {
        Task<Result<bool>> GetOptOutStatus();
    }
}
