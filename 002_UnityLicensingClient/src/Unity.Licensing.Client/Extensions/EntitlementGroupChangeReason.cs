/*
 * Named reasons for entitlement group changes. Values are implicit, so inserting a member
 * renumbers every member that follows it.
 */
namespace Unity.Licensing.Client.Extensions
{
    /// <summary>
    /// Why an entitlement group changed between two loads of the resolver.
    /// </summary>
    public enum EntitlementGroupChangeReason
    {
        None,
        FirstLoad,
        EntitlementGroupAdded,
        EntitlementGroupRemoved,
        EntitlementGroupRevoked,
        EntitlementGroupReturned,
        EntitlementsAdded,
        EntitlementsRemoved,
        EndDateModified,
        ProductNameModified,
        UpdateDateModified,
        ValidationErrorsModified,
        EntitlementGroupEndDateExpired,
        EntitlementGroupUpdateDateExpired,
        EntitlementGroupLoaded,
        EntitlementGroupBindingFailed,
        EntitlementGroupUnauthorized,
        EntitlementGroupInvalidDateRange,
        EntitlementGroupInvalidDate,
        /// <summary>
        /// The offline validity notifier sends this member as its name via ToString("G"), so
        /// renaming it changes the text clients receive.
        /// </summary>
        EntitlementGroupNeedUpdate,
    }
}
