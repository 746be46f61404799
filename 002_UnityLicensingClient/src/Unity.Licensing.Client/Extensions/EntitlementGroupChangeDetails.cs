/*
 * Bundles an entitlement group change reason with the affected groups and derives a coarser change
 * type from that reason. Both values are set once in the constructor and never change. ChangeType
 * maps the fine-grained reason onto one of None, Added, Modified or Removed. It throws for any
 * reason value that has no case.
 */
using System;
using System.Collections.Generic;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Extensions
{
    /// <summary>
    /// Any time validation is based on a EntitlementGroup load, these details are provided.
    /// </summary>
    public class EntitlementGroupChangeDetails
    {
        /// <summary>
        /// What's our reaction to the entitlement group change results
        /// </summary>
        public EntitlementGroupChangeReason ChangeReason { get; }

        /// <summary>
        /// What are the associated entitlement groups
        /// </summary>
        public IEnumerable<IEntitlementGroup> EntitlementGroups { get; }

        /// <summary>
        /// Constructs EntitlementGroupChangeDetails
        /// </summary>
        public EntitlementGroupChangeDetails(EntitlementGroupChangeReason changeReason = EntitlementGroupChangeReason.None, IEnumerable<IEntitlementGroup> entitlementGroups = null)
        {
            // With the default arguments, ChangeReason is None and EntitlementGroups is null
            // rather than empty, so readers of EntitlementGroups must handle null.
            ChangeReason = changeReason;
            EntitlementGroups = entitlementGroups;
        }

        /// <summary>
        /// How does the category for this entitlement group change?
        /// </summary>
        public EntitlementGroupChangeType ChangeType
        {
            // ChangeType is recomputed on every read from ChangeReason; nothing is cached.
            get
            {
                switch (ChangeReason)
                {
                    case EntitlementGroupChangeReason.None:
                        return EntitlementGroupChangeType.None;

                    case EntitlementGroupChangeReason.EndDateModified:
                    case EntitlementGroupChangeReason.ValidationErrorsModified:
                    case EntitlementGroupChangeReason.ProductNameModified:
                    case EntitlementGroupChangeReason.EntitlementsAdded:
                    case EntitlementGroupChangeReason.EntitlementsRemoved:
                    // FirstLoad counts as Modified, not Added, so an initial load reports the same
                    // category as an edit.
                    case EntitlementGroupChangeReason.FirstLoad:
                    case EntitlementGroupChangeReason.UpdateDateModified:
                        return EntitlementGroupChangeType.Modified;
                    case EntitlementGroupChangeReason.EntitlementGroupAdded:
                        return EntitlementGroupChangeType.Added;
                    case EntitlementGroupChangeReason.EntitlementGroupRemoved:
                    case EntitlementGroupChangeReason.EntitlementGroupRevoked:
                    case EntitlementGroupChangeReason.EntitlementGroupReturned:
                    // Reaching the end date or the update date counts as a removal, the same as an
                    // explicit remove, revoke or return.
                    case EntitlementGroupChangeReason.EntitlementGroupEndDateExpired:
                    case EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired:
                        return EntitlementGroupChangeType.Removed;
                    default:
                        // Any reason with no case above throws here on read, such as a newly added
                        // enum member or a cast integer. A new reason therefore needs a case
                        // before ChangeType can be used with it.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

    }
}
