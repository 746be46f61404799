/*
 * CreateFile disposition; OpenExisting (3) opens only an already existing file.
 */
namespace Unity.Licensing.Platform.Windows
{
    public enum ECreationDisposition : uint
    {
        OpenExisting = 3
    }
}
