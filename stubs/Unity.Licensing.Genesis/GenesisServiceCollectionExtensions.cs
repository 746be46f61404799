// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Genesis.Authentication;

namespace Unity.Licensing.Genesis
{
    public static class GenesisServiceCollectionExtensions
    {
        internal const string k_HttpClientName = nameof(GenesisClient);

        /// <summary>
        /// Registers the Genesis client factory, the token cache and the login token provider factory.
        /// The service base URL is read from the configuration key <c>genesisBaseUrl</c> at each call.
        /// </summary>
        public static IServiceCollection AddGenesisClientFromConfig(this IServiceCollection services)
        {
            return services
                .AddHttpClient()
                .AddSingleton<TokenCacheManager>()
                .AddSingleton<GenesisClientFactory>()
                .AddSingleton<IGenesisClientFactory>(p => p.GetRequiredService<GenesisClientFactory>())
                .AddSingleton<IAuthProviderFactory>(p => p.GetRequiredService<GenesisClientFactory>());
        }

        /// <summary>
        /// Registers the named HttpClient every Genesis call goes through and lets the caller add its handlers.
        /// </summary>
        public static IServiceCollection ConfigureGenesisHttpClient(this IServiceCollection services, Action<IHttpClientBuilder> configure)
        {
            configure(services.AddHttpClient(k_HttpClientName));
            return services;
        }
    }
}
