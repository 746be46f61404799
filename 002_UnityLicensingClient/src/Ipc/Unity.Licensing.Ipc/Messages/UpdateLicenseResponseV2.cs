/*
 * Multi-status response whose Results hold one SubStatus for each requested item.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class UpdateLicenseResponseV2 : MultiStatusResponse<SubStatus>
    {
    }
}
