/*
 * Exposes values from another IConfiguration under different key names. A source collects
 * target-to-original key pairs and hands the same dictionary to the provider it builds, so
 * mappings added after Build are still seen. On lookup, a mapped key is read from the source
 * configuration at that moment.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Client.Infrastructure
{
    public static class ConfigurationProviderExtensions
    {
        public static IConfigurationBuilder AddConfigurationToMappedKey(this IConfigurationBuilder builder, MappedKeyConfigurationSource mappedKeyConfigurationSource)
        {
            builder.Add(mappedKeyConfigurationSource);
            return builder;
        }
    }

    public class MappedKeyConfigurationSource : IConfigurationSource
    {
        readonly IConfiguration m_SourceConfiguration;
        readonly IDictionary<string, string> m_KeysMapping = new Dictionary<string, string>();

        public MappedKeyConfigurationSource(IConfiguration sourceConfiguration)
        {
            m_SourceConfiguration = sourceConfiguration;
        }

        /// <summary>
        /// The dictionary is keyed by keyTo and uses the default case-sensitive comparer. Mapping
        /// the same keyTo twice throws from Dictionary.Add.
        /// </summary>
        public MappedKeyConfigurationSource AddMapping(string keyFrom, string keyTo)
        {
            m_KeysMapping.Add(keyTo, keyFrom);
            return this;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new MappedKeyConfigurationProvider(m_SourceConfiguration, m_KeysMapping);
        }
    }

    public class MappedKeyConfigurationProvider : ConfigurationProvider
    {
        private readonly IConfiguration m_Data;
        private readonly IDictionary<string, string> m_KeysMapping = new Dictionary<string, string>();

        public MappedKeyConfigurationProvider(IConfiguration data, IDictionary<string, string> keysMapping)
        {
            m_Data = data;
            m_KeysMapping = keysMapping;
        }

        /// <summary>
        /// Example: after AddMapping("A:B", "C"), asking for "C" returns the source's "A:B". A
        /// mapped key whose source value is null reports false, so other providers can answer.
        /// Unmapped keys fall to the base data, which this class never fills.
        /// </summary>
        public override bool TryGet(string key, out string value)
        {
            if (m_KeysMapping.TryGetValue(key, out var remappedKey))
            {
                value = m_Data.GetValue<string>(remappedKey);
                return value != null;
            }

            return base.TryGet(key, out value);
        }
    }
}
