using System.Collections.ObjectModel;

namespace Unity.Licensing.EntitlementResolver;

/// <summary>
/// Validation errors of an entitlement group. Each error is kept once, because
/// <see cref="IContextValidator.ComputeValidationErrors"/> runs again each time the groups are listed.
/// </summary>
public sealed class ValidationErrorList : Collection<EntitlementGroupError>
{
    protected override void InsertItem(int index, EntitlementGroupError item)
    {
        if (!Contains(item))
        {
            base.InsertItem(index, item);
        }
    }
}
