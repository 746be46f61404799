using System;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Thrown when the context of this machine or user cannot be read.
/// </summary>
public class ContextProviderException : Exception
{
    public ContextProviderException(string message)
        : base(message)
    {
    }

    public ContextProviderException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
