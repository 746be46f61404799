/*
 * Feature enum; Borrow is its only member and takes ordinal 0.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public enum Feature
    {
        Borrow
    }
}
