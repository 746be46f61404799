// Stand-in for Unity.Licensing.Genesis.Authentication (sign-in part of the Genesis cloud client, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Authentication
{
    public interface IAuthProviderFactory
    {
        IAuthenticationTokenProvider CreateFromLogin(string user, string pass);
    }
}
