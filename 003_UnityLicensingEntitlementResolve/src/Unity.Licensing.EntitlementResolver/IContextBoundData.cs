/*
 * Describes data bound to a required context and an optional validity window, with date checks
 * built on UTC time.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

[PublicAPI]
public interface IContextBoundData
{
    string Identifier { get; }

    IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }

    DateTime? ValidFrom { get; }
    DateTime? ValidTo { get; }
    DateTime? UpdateDate { get; }

    /// <summary>
    /// Both bounds are inclusive and a missing bound is open; non-UTC input throws.
    /// </summary>
    public bool IsValidAt(DateTime utcTime)
    {
        if (utcTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Time parameter must explicitly be in UTC.", nameof(utcTime));
        }

        return (!ValidFrom.HasValue || ValidFrom <= utcTime) && (!ValidTo.HasValue || ValidTo >= utcTime);
    }

    public bool IsEndDateExpired()
    {
        // A null ValidTo compares false, so a group without an end date never counts as expired;
        // UpdateDate below behaves the same.
        return ValidTo < DateTime.UtcNow;
    }

    public bool IsUpdateDateExpired()
    {
        return UpdateDate < DateTime.UtcNow;
    }
}
