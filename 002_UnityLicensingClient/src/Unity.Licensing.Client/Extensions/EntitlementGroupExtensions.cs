using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Extensions
{
    public static class EntitlementGroupExtensions
    {
        /// <summary>
        /// Compares current groups with the previous snapshot and returns change details grouped by
        /// reason. Groups are matched by ordinal Identifier, and one group can appear under several
        /// reasons. A null previous list yields a single FirstLoad entry. An empty previous list is
        /// not FirstLoad: every current group without errors is reported as added.
        /// </summary>
        public static IEnumerable<EntitlementGroupChangeDetails> Diff(
            this IEnumerable<IEntitlementGroup> currentEntitlementGroups,
            IEnumerable<IEntitlementGroup> previousEntitlementGroups,
            UpdateResolverSource updateResolverSource)
        {
            var groupUpdatesDictionary = new Dictionary<EntitlementGroupChangeReason, IList<IEntitlementGroup>>();
            var result = new List<EntitlementGroupChangeDetails>();

            // FirstLoad is a special case where we don't have any previous entitlement groups
            if (previousEntitlementGroups == null)
            {
                result.Add(new EntitlementGroupChangeDetails(EntitlementGroupChangeReason.FirstLoad, currentEntitlementGroups));
                return result;
            }

            // Entitlement Groups with no validation errors are equal
            var currentEGWithoutErrors = currentEntitlementGroups.Where((eg) => eg.ValidationErrors?.Any() != true);
            var prevEGWithoutErrors = previousEntitlementGroups.Where((eg) => eg.ValidationErrors?.Any() != true);

            // Entitlement Groups with validation errors are never equal
            var currentEGWithErrors = currentEntitlementGroups.Where((eg) => eg.ValidationErrors?.Any() == true);
            var prevEGWithErrors = previousEntitlementGroups.Where((eg) => eg.ValidationErrors?.Any() == true);

            // EntitlementGroupRemoved if: Any previousEntitlementGroups that don't exist in the currentEntitlementGroups and didn't have errors
            var removedEntitlementGroups = prevEGWithoutErrors.Where((prev) => !currentEntitlementGroups.Any((curr) => curr.Identifier.Equals(prev.Identifier, StringComparison.Ordinal)));
            if (removedEntitlementGroups.Any())
            {
                // Revoking explicitly falls into EntitlementGroupChangeReason.EntitlementGroupRevoked
                // Revoking due to returning falls into EntitlementGroupChangeReason.EntitlementGroupReturned
                result.Add(new EntitlementGroupChangeDetails(
                    updateResolverSource switch
                    {
                        UpdateResolverSource.UpdateLicenseOperation => EntitlementGroupChangeReason.EntitlementGroupRevoked,
                        UpdateResolverSource.ReturnLicenseOperation => EntitlementGroupChangeReason.EntitlementGroupReturned,
                        _ => EntitlementGroupChangeReason.EntitlementGroupRemoved
                    },
                    removedEntitlementGroups));
            }

            // EntitlementGroupAdded if: Any currentEntitlementGroups without errors that don't exist in the previousEntitlementGroups
            var addedEntitlementGroups = currentEGWithoutErrors.Where((curr) => !previousEntitlementGroups.Any((prev) => prev.Identifier.Equals(curr.Identifier, StringComparison.Ordinal)));
            if (addedEntitlementGroups.Any())
            {
                result.Add(new EntitlementGroupChangeDetails(EntitlementGroupChangeReason.EntitlementGroupAdded, addedEntitlementGroups));
            }

            // ValidationErrorsModified if: Any entitlement groups with errors that exist only in the previous or only in the current list
            var entitlementGroupsWithValidationErrors = new List<IEntitlementGroup>();
            // Only groups with errors that have no counterpart on the other side are collected
            // here. Groups present on both sides are compared in the loop below.
            entitlementGroupsWithValidationErrors.AddRange(prevEGWithErrors.Where((prev) => !currentEntitlementGroups.Any((curr) => curr.Identifier.Equals(prev.Identifier, StringComparison.Ordinal))));
            entitlementGroupsWithValidationErrors.AddRange(currentEGWithErrors.Where((curr) => !previousEntitlementGroups.Any((prev) => prev.Identifier.Equals(curr.Identifier, StringComparison.Ordinal))));
            if (entitlementGroupsWithValidationErrors.Any())
            {
                result.Add(new EntitlementGroupChangeDetails(EntitlementGroupChangeReason.ValidationErrorsModified, entitlementGroupsWithValidationErrors));
            }

            // After these exclusions both sequences hold the same identifiers. Sorting each by
            // Identifier lets Zip pair every group with its previous state. This relies on
            // identifiers being unique within each list. Otherwise the pairs mismatch and Zip
            // drops the surplus of the longer side.
            var previousCachedEntitlementGroups = previousEntitlementGroups.Except(removedEntitlementGroups).Except(entitlementGroupsWithValidationErrors).OrderBy(x => x.Identifier);
            var currentCachedEntitlementGroups = currentEntitlementGroups.Except(addedEntitlementGroups).Except(entitlementGroupsWithValidationErrors).OrderBy(x => x.Identifier);

            // Collects groups per reason, keeping the order in which they were flagged.
            void StoreResultState(EntitlementGroupChangeReason key, IEntitlementGroup value)
            {
                if (!groupUpdatesDictionary.ContainsKey(key))
                {
                    groupUpdatesDictionary.Add(key, new List<IEntitlementGroup> { value });
                    return;
                }

                groupUpdatesDictionary[key].Add(value);
            }

            foreach (var (prev, curr) in previousCachedEntitlementGroups.Zip(currentCachedEntitlementGroups))
            {
                // EntitlementsAdded if: The difference of currentEntitlementGroup entitlements and previousEntitlementGroup entitlements is greater than 0
                if (curr.Entitlements.Any(currentEntitlement => !prev.Entitlements.Contains(currentEntitlement)))
                {
                    StoreResultState(EntitlementGroupChangeReason.EntitlementsAdded, curr);
                }

                // EntitlementsRemoved if: The difference of previousEntitlementGroup entitlements and currentEntitlementGroup entitlements is greater than 0
                if (prev.Entitlements.Any(prevEntitlement => !curr.Entitlements.Contains(prevEntitlement)))
                {
                    StoreResultState(EntitlementGroupChangeReason.EntitlementsRemoved, curr);
                }

                // EndDateModified if: currentEntitlementGroup expiration doesn't match the previousEntitlementGroup expiration
                if (!curr.ValidTo.GetValueOrDefault(DateTime.MinValue).Equals(prev.ValidTo.GetValueOrDefault(DateTime.MinValue)))
                {
                    StoreResultState(EntitlementGroupChangeReason.EndDateModified, curr);
                }

                // Null and empty product names count as equal.
                if (!(curr.ProductName ?? string.Empty).Equals(prev.ProductName ?? string.Empty, StringComparison.Ordinal))
                {
                    StoreResultState(EntitlementGroupChangeReason.ProductNameModified, curr);
                }

                // EndDateExpired if: the currentEntitlementGroup endDate has passed. If there are validation errors, then another rule applies so EndDateExpiration will not be evaluated
                if (curr.IsEndDateExpired() && prev.ValidationErrors?.Any() != true)
                {
                    StoreResultState(EntitlementGroupChangeReason.EntitlementGroupEndDateExpired, curr);
                }
                // UpdateDateExpired if: the currentEntitlementGroup updateDate has passed. If there are validation errors, then another rule applies so UpdateDateExpiration will not be evaluated
                else if (curr.IsUpdateDateExpired() && prev.ValidationErrors?.Any() != true)
                {
                    StoreResultState(EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired, curr);
                }

                // ValidationErrorModified if: currentEntitlementGroup validation errors content does not match previousEntitlementGroup validationErrors
                if (!(curr.ValidationErrors ?? Array.Empty<EntitlementGroupError>()).SequenceEqual(prev.ValidationErrors ?? Array.Empty<EntitlementGroupError>()))
                {
                    StoreResultState(EntitlementGroupChangeReason.ValidationErrorsModified, curr);
                }

                // UpdateDateModified if: currentEntitlementGroup updateDate doesn't match previousEntitlementGroup updateDate
                if (!curr.UpdateDate.Equals(prev.UpdateDate))
                {
                    StoreResultState(EntitlementGroupChangeReason.UpdateDateModified, curr);
                }
            }

            // These entries follow the earlier ones. ValidationErrorsModified can therefore appear
            // twice in the result: once for unmatched groups and once for paired groups.
            result.AddRange(groupUpdatesDictionary.Select(keyValue => new EntitlementGroupChangeDetails(keyValue.Key, keyValue.Value)));

            return result;
        }
    }
}
