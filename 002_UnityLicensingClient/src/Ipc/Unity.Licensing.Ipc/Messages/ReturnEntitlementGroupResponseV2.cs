/*
 * Multi-status response whose Results hold one SubStatus for each requested item.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnEntitlementGroupResponseV2 : MultiStatusResponse<SubStatus>
    {
    }
}
