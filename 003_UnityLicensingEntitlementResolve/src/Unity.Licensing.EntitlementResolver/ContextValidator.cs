/*
 * Checks whether a license's required context (key/value pairs) matches the values the context
 * provider reports for this machine, and turns that and date checks into errors on an entitlement
 * group. IsValidInContext does the comparison: it checks each known key, applies platform-specific
 * leniency to legacy machine bindings, logs differences, and optionally writes results into a
 * ContextValidation. GetContextValidation wraps it to return that record, and
 * ComputeValidationErrors combines it with expiry and start-date checks. NullStringComparer
 * supplies the comparison that treats null and empty as equal.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.EntitlementResolver;

public class ContextValidator : IContextValidator
{
    private readonly ILogger<ContextValidator> m_Logger;
    private readonly IContextProvider m_ContextProvider;

    public ContextValidator(ILogger<ContextValidator> logger, IContextProvider contextProvider)
    {
        m_Logger = logger;
        m_ContextProvider = contextProvider;
    }

    public ContextValidation GetContextValidation(IEntitlementGroup contextBoundData)
    {
        var contextValidation = new ContextValidation(contextBoundData);
        IsValidInContext(contextBoundData, contextValidation);

        return contextValidation;
    }

    [PublicAPI]
    public bool IsValidInContext(IContextBoundData contextBoundData, ContextValidation? contextValidation = null)
    {
        var differences = new List<string>();

        var legacyContextMismatch = false;
        var contextValuesMismatch = false;

        // Caches the Windows MachineBinding5 check so it runs at most once, whether reached from
        // binding 1 or binding 5.
        bool? macHasMachineBindingValue5 = null;

        // this hashset is a performance optimization because the enumerable doesn't know if its size, but the licensecontext isn't too big, so it's just serving as a buffer to avoid a bunch of allocations of List from enumerables
        var availableContextKeys = m_ContextProvider.Keys.ToHashSet();
        // Counts license keys the provider knows; zero at the end means nothing was enforced.
        var constraintsCheckedCount = 0;

        // ToDictionary throws if the required context repeats a key.
        var licenseContext = contextBoundData.RequiredContext.ToDictionary(
            pair => pair.Key,
            pair => pair.Value);

        // An empty required context sets the flag to true and the loop below does nothing.
        contextValidation?.SetNoKeyInLicenseContext(!licenseContext.Any());

        foreach (var licenseContextKvp in licenseContext)
        {
            var key = licenseContextKvp.Key;

            // Keys the provider does not list are skipped here: they neither fail validation nor
            // add a mismatch in the loop.
            if (!availableContextKeys.Contains(key))
            {
                m_Logger.LogWarning("Skipping enforcement for unknown context key: {LicenseContextKey}", key);
                continue;
            }

            constraintsCheckedCount++;

            // A key differs when the provider has no value for it or the values are unequal; null
            // and empty count as equal, e.g. license "" against context null matches.
            if (!m_ContextProvider.TryGetValue(key, out var contextValue) ||
                !NullStringComparer.AreEqual(licenseContextKvp.Value, contextValue))
            {
                // Decides which failure flag, if any, a mismatched key raises; the difference is
                // logged and recorded after the switch in every case except a found
                // FirstPhysicalAddress.
                switch (key)
                {
                    case "Legacy.MachineBinding1":
                        // On Windows with a MachineBinding5 in the license, a binding 1 mismatch
                        // fails only if that MAC check fails; elsewhere, or without binding 5, it
                        // always fails.
                        if (PlatformHelper.RuntimeInfo.IsWindows &&
                            licenseContext.TryGetValue("Legacy.MachineBinding5", out var binding5Value))
                        {
                            macHasMachineBindingValue5 ??= IsWindows10MachineBinding5Valid(binding5Value);
                            legacyContextMismatch = legacyContextMismatch || !macHasMachineBindingValue5.Value;
                        }
                        else
                        {
                            legacyContextMismatch = true;
                        }

                        break;

                    case "Legacy.MachineBinding2":
                        // Windows flips license requests HD vendor/serial pairs when they are added to the license. https://developercommunity.visualstudio.com/content/problem/576830/serial-number-does-not-match-reality-every-two-byte.html
                        if (PlatformHelper.RuntimeInfo.IsWindows && contextValue != null &&
                            licenseContextKvp.Value == WindowsLegacyMachineBindings.FlipAndCodeBytes(contextValue))
                        {
                            m_Logger.LogInformation(
                                "Hard disk serials flipped pairwise: {licenseContextKvp.Value} vs. {MachineContextValue}",
                                licenseContextKvp.Value,
                                contextValue);
                        }

                        if (PlatformHelper.RuntimeInfo.IsOSX &&
                            contextValue != null
                            && contextValue.Length == 0
                            && licenseContext.TryGetValue("Legacy.MachineBinding5", out var macAddress)
                            && macAddress.Length != 0)
                        {
                            m_Logger.LogInformation("Machine binding 2 is empty");
                        }

                        // Whatever the logging above found, a binding 2 mismatch always fails the
                        // legacy check.
                        legacyContextMismatch = true;
                        break;

                    // Binding 4 mismatches fail only on Windows; on other platforms they are
                    // recorded but tolerated.
                    case "Legacy.MachineBinding4":
                        if (PlatformHelper.RuntimeInfo.IsWindows)
                        {
                            legacyContextMismatch = true;
                        }

                        break;

                    // Windows reuses the cached MAC check; macOS sets the flag from whether the
                    // licensed MAC exists locally; other platforms tolerate the mismatch.
                    case "Legacy.MachineBinding5":
                        if (PlatformHelper.RuntimeInfo.IsWindows)
                        {
                            macHasMachineBindingValue5 ??= IsWindows10MachineBinding5Valid(licenseContextKvp.Value);
                            legacyContextMismatch = legacyContextMismatch || !macHasMachineBindingValue5.Value;
                        }
                        else if (PlatformHelper.RuntimeInfo.IsOSX)
                        {
                            legacyContextMismatch = !OSXSystemInformation.MacAddressExists(licenseContextKvp.Value);
                        }

                        break;

                    case "FirstPhysicalAddress":
                        var macAddressInList = false;
                        // Accepts any local MAC that matches exactly or after removing colons and
                        // upper-casing, e.g. "aa:bb:cc:dd:ee:ff" matches license value
                        // "AABBCCDDEEFF".
                        foreach (var macAddressCur in CommonUtils.GetMacAddresses())
                        {
                            // The license value is exactly the same as the one from the context
                            if (macAddressCur == licenseContextKvp.Value
                                // or the License value is the MAC address with the dashes removed and the string is made upper case
                                || macAddressCur.Replace(":", string.Empty).ToUpperInvariant() == licenseContextKvp.Value)
                            {
                                macAddressInList = true;
                                break;
                            }
                        }

                        if (macAddressInList)
                        {
                            // Skips the difference and mismatch record below, so a found MAC
                            // leaves no trace.
                            continue;
                        }

                        contextValuesMismatch = true;
                        break;

                    default:
                        contextValuesMismatch = true;
                        break;
                }

                differences.Add($"{licenseContextKvp.Key}: License value ({licenseContextKvp.Value ?? "NULL"}) != Current context ({contextValue ?? "NULL"})");
                contextValidation?.AddError(licenseContextKvp.Key, contextValue, licenseContextKvp.Value);
            }
        }

        if (differences.Any())
        {
            m_Logger.LogWarning("The following fields of your context don't match:\n\t" + string.Join("\n\t", differences));
        }

        // The legacy failure is checked first and returns, so a group with both kinds of mismatch
        // gets only the legacy flag.
        if (legacyContextMismatch)
        {
            m_Logger.LogError("Legacy MachineBinding validation failed");
            contextValidation?.SetLegacyFail();
            return false;
        }

        if (contextValuesMismatch)
        {
            m_Logger.LogError("Context validation failed");
            contextValidation?.SetNonLegacyFail();
            return false;
        }

        // Reached only without failures: the result stays true though no key was checked, and each
        // license pair (none if the context is empty) is recorded as unsupported.
        if (constraintsCheckedCount == 0)
        {
            m_Logger.LogWarning("License marked as valid without any known context keys");
            contextValidation?.SetNoLicenseContextKeySupported(licenseContext);
        }

        return true;
    }

    /// <summary>
    /// Returns false off Windows; otherwise true only when the MAC exists locally and the OS is
    /// Windows 10 or later. A missing MAC is logged either way.
    /// </summary>
    private bool IsWindows10MachineBinding5Valid(string macAddress)
    {
        if (!PlatformHelper.RuntimeInfo.IsWindows)
        {
            return false;
        }

        var macExistsOnSystem = WindowsSystemInformation.MacAddressExists(macAddress);
        if (!macExistsOnSystem)
        {
            m_Logger.LogInformation("MAC address {MacAddress} not found on system!", macAddress);
        }

        return PlatformHelper.RuntimeInfo.IsWindows10OrGreater && macExistsOnSystem;
    }

    /// <summary>
    /// Appends to the group's existing error list, so calling it twice adds the same errors again.
    /// End-date expiry takes precedence over update-date expiry; the start-date and binding checks
    /// are independent, so one group can gain up to three errors.
    /// </summary>
    public void ComputeValidationErrors(IEntitlementGroup entitlementGroup)
    {
        if (entitlementGroup.IsEndDateExpired())
        {
            entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupIsExpired);
        }
        else if (entitlementGroup.IsUpdateDateExpired())
        {
            entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupOfflineValidityPeriodIsExpired);
        }

        if (entitlementGroup.ValidFrom.HasValue)
        {
            if (entitlementGroup.ValidFrom.Value > DateTime.UtcNow)
            {
                entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseGroupStartInFuture);
            }
        }

        // Checks bindings without a ContextValidation, so only the boolean result is used.
        if (!IsValidInContext(entitlementGroup))
        {
            entitlementGroup.ValidationErrors.Add(EntitlementGroupError.LicenseInvalidBindings);
        }
    }
}

/// <summary>
/// Compares strings treating null and empty as the same, e.g. (null, "") and ("", null) are equal
/// but ("a", null) is not; otherwise an ordinal, case-sensitive match.
/// </summary>
internal static class NullStringComparer
{
    [Pure]
    public static bool AreEqual(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a))
        {
            return string.IsNullOrEmpty(b);
        }

        return string.Equals(a, b);
    }
}
