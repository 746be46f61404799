namespace Unity.Licensing.Server.Shared.Contracts;

/// <summary>
/// The state of a license lease.
/// </summary>
public enum LicenseLeaseState
{
   /// <summary>
   /// The lease is in an unknown state and this is an error.
   /// </summary>
   Unknown,

   /// <summary>
   /// A new lease has been created.
   /// </summary>
   Created,

   /// <summary>
   /// An old lease has been re-acquired.
   /// </summary>
   Renewed,

   /// <summary>
   /// The lease has been revoked and is no longer valid.
   /// </summary>
   Revoked,

   /// <summary>
   /// The lease is held and in use.
   /// </summary>
   Active,

   /// <summary>
   /// The lease is held and may be handed out.
   /// </summary>
   AvailableForLease
}
