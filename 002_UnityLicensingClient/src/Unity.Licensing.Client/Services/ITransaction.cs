using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// A change of the licensing resolver that runs alone: only one transaction is held at a time.
/// </summary>
public interface ITransaction : IDisposable
{
    Result Execute();
}
