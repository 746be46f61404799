/*
 * Lists the reasons an entitlement group can be unusable, each with a readable text in its
 * EnumDescription attribute. Groups gather these values in their ValidationErrors lists, as
 * UnityLicenseResolver does when it adds BindingFailed to a group that fails the context check.
 */
using System;
using Unity.Licensing.Infrastructure.Enums;

namespace Unity.Licensing.EntitlementResolver;

/// <summary>
/// Why an <see cref="IEntitlementGroup"/> is not usable. Names round-trip through ToString/Enum.TryParse.
/// </summary>
public enum EntitlementGroupError
{
    [EnumDescription("The entitlement group has expired.")]
    LicenseGroupIsExpired,

    [EnumDescription("The offline validity period of the entitlement group has expired; the license needs an update.")]
    LicenseGroupOfflineValidityPeriodIsExpired,

    [EnumDescription("The entitlement group starts in the future.")]
    LicenseGroupStartInFuture,

    [EnumDescription("The license is bound to another machine or user.")]
    LicenseInvalidBindings,

    [EnumDescription("The license date range has ended.")]
    InvalidDateRangeEnded,

    [EnumDescription("The license needed an update before its update date.")]
    UpdateNeededExpired,

    /// <summary>
    /// Marked obsolete, so code that names it gets a compile-time warning, but the name still
    /// parses, so stored values that hold it stay readable.
    /// </summary>
    [Obsolete("Use LicenseGroupStartInFuture: a start date in the future is not a disabled date.")]
    [EnumDescription("The license is not valid yet.")]
    InvalidDisabledDate,

    /// <summary>
    /// UnityLicenseResolver adds this to each group that fails IsValidInContext and keeps that
    /// group in FilteredOutEntitlementGroups instead of dropping it.
    /// </summary>
    [EnumDescription("The machine bindings of the license do not match this machine.")]
    BindingFailed,

    [EnumDescription("The license file signature could not be verified.")]
    SignatureNotVerified,

    [EnumDescription("The license does not allow this product version.")]
    ProductUpdateNotAllowed,

    [EnumDescription("The floating license has no lease token.")]
    MissingLease,

    [EnumDescription("The license cannot be used in offline mode.")]
    InvalidOfflineMode,

    [EnumDescription("The lease of the license is not active.")]
    InvalidState,

    [EnumDescription("The lease of the license has expired.")]
    Expired
}
