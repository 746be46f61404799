// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// The ULF licence operation a request belongs to.
    /// </summary>
    public enum LicenseCommand
    {
        Activate,
        Update,
        Return,
    }
}
