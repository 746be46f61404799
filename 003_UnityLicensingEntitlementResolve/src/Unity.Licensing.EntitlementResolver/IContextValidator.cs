#nullable enable
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

/// <summary>
/// Checks <see cref="IContextBoundData"/> against the context of this machine and user.
/// </summary>
[PublicAPI]
public interface IContextValidator
{
    ContextValidation GetContextValidation(IEntitlementGroup contextBoundData);

    bool IsValidInContext(IContextBoundData contextBoundData, ContextValidation? contextValidation = null);

    void ComputeValidationErrors(IEntitlementGroup entitlementGroup);
}
