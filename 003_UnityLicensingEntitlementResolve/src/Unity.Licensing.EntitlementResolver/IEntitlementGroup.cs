/*
 * Defines an entitlement group as context-bound data plus its entitlements, license type and
 * product details, with default members that derive a status string and license-type flags from
 * those properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver
{
    /// <summary>
    /// Licenses contain <see cref="IEntitlementGroup"/>s.
    /// They describe the actual Entitlements, but are undecorated regarding their validity or availability in context.
    /// </summary>
    [PublicAPI]
    public interface IEntitlementGroup : IContextBoundData
    {
        string IdentifierHash { get; }
        string Path { get; }
        DateTime LastUpdateTime { get; }
        IEnumerable<Entitlement> Entitlements { get; }
        LicenseType? LicenseType { get; }

        string ProductName { get; }
        DateTime? SubscriptionEndDate { get; }
        IList<EntitlementGroupError> ValidationErrors { get; }
        
        /// <summary>
        /// Gives "Valid" when there are no errors, otherwise the name of the first error added;
        /// later errors are not shown. These default members are callable only through an
        /// IEntitlementGroup reference unless the class declares its own.
        /// </summary>
        public string GetStatus()
        {
            if (!ValidationErrors.Any())
            {
                return "Valid";
            }

            return ValidationErrors.First().ToString();
        }

        public string GetProductType()
        {
            // The default always returns "Unknown".
            return "Unknown";
        }

        [PublicAPI]
        public bool IdentifierEquals(string otherIdentifier)
        {
            // Case-sensitive ordinal comparison of the identifier.
            return Identifier == otherIdentifier;
        }

        /// <summary>
        /// Each of these type flags is false when LicenseType is null.
        /// </summary>
        [PublicAPI]
        bool IsUlf => LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.ULF;

        [PublicAPI]
        bool IsAssigned => LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Assigned;

        [PublicAPI]
        bool IsFloating => LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Floating;

        [PublicAPI]
        bool IsBorrow => LicenseType == EntitlementResolver.License.Xml.Schema.LicenseType.Borrow;

        /// <summary>
        /// True if the instance this is acted upon has at least one <see cref="EntitlementGroupError"/>.
        /// </summary>
        [PublicAPI]
        bool HasErrors => ValidationErrors?.Any() == true;
    }
}
