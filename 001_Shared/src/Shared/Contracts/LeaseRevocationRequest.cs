/*
 * Carries the reason a lease is revoked.
 */
namespace Unity.Licensing.Server.Shared.Contracts;

public class LeaseRevocationRequest
{
   /// <summary>
   /// When no reason is given, this constructor sets Reason to "N/A".
   /// </summary>
   private LeaseRevocationRequest()
   {
       Reason = "N/A";
   }

   public LeaseRevocationRequest(string reason)
   {
      Reason = reason;
   }
   
   public string Reason { get; set; }
};
