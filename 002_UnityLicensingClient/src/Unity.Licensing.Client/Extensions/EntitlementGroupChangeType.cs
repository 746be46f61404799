namespace Unity.Licensing.Client.Extensions
{
    /// <summary>
    /// The category of an entitlement group change.
    /// </summary>
    public enum EntitlementGroupChangeType
    {
        None,
        Added,
        Modified,
        Removed,
    }
}
