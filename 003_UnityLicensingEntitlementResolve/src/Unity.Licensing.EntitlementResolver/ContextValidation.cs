/*
 * Collects the outcome of checking one entitlement group's bindings against the current context:
 * two failure flags that decide IsValid, flags for an empty or unsupported license context, and a
 * list of per-key mismatches. The validator creates it with the group, then calls the Add and Set
 * methods while it checks keys.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver;

[PublicAPI]
public class ContextValidation
{
    private const string LicensingServerFloatingEntitlementId = "com.unity.services.licensing.floating";
    private const string UnknownContextKey = "UnknownContextKey";

    private IEntitlementGroup m_EntitlementGroup;

    public IList<BindingMismatch> BindingMismatches { get; } = new List<BindingMismatch>();

    public ContextValidation(IEntitlementGroup entitlementGroup)
    {
        m_EntitlementGroup = entitlementGroup;
    }

    /// <summary>
    /// True when any entitlement in the group carries the floating licensing-server identifier.
    /// </summary>
    public bool IsServerLicense => m_EntitlementGroup.Entitlements.Any(x => x.Identifier == LicensingServerFloatingEntitlementId);

    public LicenseType? LicenseType => m_EntitlementGroup.LicenseType;
    public bool NoKeyInLicenseContext { get; set; }
    public bool NoLicenseContextKeySupported { get; set; }
    public bool IsLegacyMachineBindingFailedValidation { get; set; }
    public bool IsNonLegacyMachineBindingRelatedFailedValidation { get; set; }
    /// <summary>
    /// Valid until either failure flag is set; the context flags and the mismatch list do not
    /// affect it.
    /// </summary>
    public bool IsValid => !IsLegacyMachineBindingFailedValidation && !IsNonLegacyMachineBindingRelatedFailedValidation;

    public void AddError(string key, string? contextValue, string? licenseValue)
    {
        BindingMismatches.Add(new BindingMismatch(key, contextValue, licenseValue));
    }

    public void SetLegacyFail()
    {
        IsLegacyMachineBindingFailedValidation = true;
    }

    public void SetNonLegacyFail()
    {
        IsNonLegacyMachineBindingRelatedFailedValidation = true;
    }

    /// <summary>
    /// Records every license key as unmatched, storing the placeholder in place of a context value,
    /// so callers can see which keys no provider knew.
    /// </summary>
    public void SetNoLicenseContextKeySupported(Dictionary<string, string> licenseContext)
    {
        NoLicenseContextKeySupported = true;
        foreach (var keyValuePair in licenseContext)
        {
            AddError(keyValuePair.Key, UnknownContextKey, keyValuePair.Value);
        }
    }

    public void SetNoKeyInLicenseContext(bool emptyContext)
    {
        NoKeyInLicenseContext = emptyContext;
    }

    /// <summary>
    /// One license key whose value differed from the context; either value may be null.
    /// </summary>
    public struct BindingMismatch
    {
        public BindingMismatch(string key, string? contextValue, string? licenseValue)
        {
            Key = key;
            ContextValue = contextValue;
            LicenseValue = licenseValue;
        }

        public string Key { get; set; }
        public string? ContextValue { get; set; }
        public string? LicenseValue { get; set; }
    }
}
