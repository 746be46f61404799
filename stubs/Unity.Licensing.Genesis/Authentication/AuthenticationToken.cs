// Stand-in for Unity.Licensing.Genesis.Authentication (sign-in part of the Genesis cloud client, not served): only the members the client uses.
namespace Unity.Licensing.Genesis.Authentication
{
    /// <summary>
    /// A bearer token and its lifetime in seconds.
    /// </summary>
    public class AuthenticationToken
    {
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
    }
}
