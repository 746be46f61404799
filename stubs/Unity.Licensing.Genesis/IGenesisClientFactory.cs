// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
namespace Unity.Licensing.Genesis
{
    public interface IGenesisClientFactory
    {
        IGenesisClient CreateFromToken(string accessToken);
        IGenesisClient CreateFromLogin(string user, string pass);
        IGenesisClient CreateFromTokenCache();
    }
}
