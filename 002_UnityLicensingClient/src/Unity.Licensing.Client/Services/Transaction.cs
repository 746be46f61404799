using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// This class is implementing a singleton class pattern using a mutex. It's purpose is too ensure only one thread is ever working on
/// any of the operations related to modifying the licensing resolver or dependent services. 
/// </summary>
public class Transaction : ITransaction
{
    private const int k_ConcurrentRequestsNumber = 1;
    
    /// <summary>
    /// This is static, so all Transaction instances share a single slot, and at most one holds it
    /// at a time across the process.
    /// </summary>
    private static readonly SemaphoreSlim k_Semaphore = new SemaphoreSlim(k_ConcurrentRequestsNumber, k_ConcurrentRequestsNumber);

    private readonly Func<Result> m_InnerFunction;
    private readonly ILogger m_Logger;
    
    private bool m_IsOwningTransaction = true;
    
    private readonly int m_CurrentThreadId = Environment.CurrentManagedThreadId;

    public Transaction(Func<Result> innerFunction, int timeoutMs = 0, ILogger logger = null)
    {
        m_InnerFunction = innerFunction;
        m_Logger = logger;

        m_Logger?.LogDebug("[{ThreadId}][Create transaction] Transaction requested. Available semaphore resources: {SemaphoreCurrentCount}, timeout: {Timeout} ms", 
            m_CurrentThreadId, k_Semaphore.CurrentCount, timeoutMs);
        
        // A timeout of 0 tries once without blocking. On failure the requested function is
        // replaced by one that returns Ok, and Dispose must not release a slot this instance never
        // took.
        if (!k_Semaphore.Wait(timeoutMs))
        {
            // There is already a transaction in the queue which must not be handled immediatelly
            m_InnerFunction = DefaultInnerFunction;
            m_IsOwningTransaction = false;
            m_Logger?.LogDebug("[{ThreadId}][Create transaction] Transaction rejected. Timed out after {TimeoutMs} ms.",
                m_CurrentThreadId, timeoutMs);
            return;
        }
        m_Logger?.LogDebug("[{ThreadId}][Create transaction] Transaction created.", m_CurrentThreadId);
    }

    public Result Execute()
    {
        m_Logger?.LogDebug("[{ThreadId}][Execute transaction] Executing inner function.", m_CurrentThreadId);
        // Returns null when an owning transaction was created with a null function.
        return m_InnerFunction?.Invoke();
    }

    public void Dispose()
    {
        // Release only what Wait acquired. Releasing past the maximum count of 1 throws
        // SemaphoreFullException.
        if (m_IsOwningTransaction)
        {
            m_Logger?.LogDebug("[{ThreadId}][Release transaction] Releasing transaction. Available semaphore resources: {SemaphoreCurrentCount}.",
                m_CurrentThreadId, k_Semaphore.CurrentCount);
            k_Semaphore.Release();
            m_Logger?.LogDebug("[{ThreadId}][Release transaction] Transaction released. Available semaphore resources: {SemaphoreCurrentCount}.",
                m_CurrentThreadId, k_Semaphore.CurrentCount);
        }
    }

    private Result DefaultInnerFunction()
    {
        m_Logger?.LogDebug("[{ThreadId}][Execute transaction] DEFAULT inner function executed instead of requested one.", m_CurrentThreadId);
        return Result.Ok();
    }
}
