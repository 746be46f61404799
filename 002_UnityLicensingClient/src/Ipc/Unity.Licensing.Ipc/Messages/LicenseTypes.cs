/*
 * Three license kinds, Ulf, Entitlements and Floating, with ordinals 0 to 2.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public enum LicenseTypes
    {
        Ulf,
        Entitlements,
        Floating
    }
}
