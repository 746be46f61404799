/*
 * Provides in-memory implementations of the context provider and entitlement group interfaces that
 * the resolver tests pass to the code under test. The provider reads from a dictionary it keeps by
 * reference. The group exposes init-only settable fields for what tests vary and fixed values for
 * the rest.
 */
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    internal sealed class DictionaryContextProvider : IContextProvider
    {
        /// <summary>
        /// Kept by reference, not copied, so later changes to the caller's dictionary are visible
        /// through this provider.
        /// </summary>
        private readonly Dictionary<string, string> m_Values;

        public DictionaryContextProvider(Dictionary<string, string> values) => m_Values = values;

        /// <summary>
        /// Each instance gets its own Guid when it is created.
        /// </summary>
        public Guid ContextId { get; } = Guid.NewGuid();
        public IEnumerable<string> Keys => m_Values.Keys;
        /// <summary>
        /// A missing key returns false; key matching follows the wrapped dictionary's comparer.
        /// </summary>
        public bool TryGetValue(string key, out string value) => m_Values.TryGetValue(key, out value);
    }

    /// <summary>
    /// Defaults: identifier "group-1", empty required context, no dates, and one entitlement with
    /// count 1.
    /// </summary>
    internal sealed class TestEntitlementGroup : IEntitlementGroup
    {
        public string Identifier { get; init; } = "group-1";
        public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; init; } = new Dictionary<string, string>();
        public DateTime? ValidFrom { get; init; }
        public DateTime? ValidTo { get; init; }
        public DateTime? UpdateDate { get; init; }
        /// <summary>
        /// The hash is the identifier itself, so two groups with the same identifier report the
        /// same hash.
        /// </summary>
        public string IdentifierHash => Identifier;
        public string Path => "in-memory";
        public DateTime LastUpdateTime => DateTime.MinValue;
        public IEnumerable<Entitlement> Entitlements { get; init; } = new[] { new Entitlement("com.unity.editor.ui", 1) };
        public LicenseType? LicenseType => Unity.Licensing.EntitlementResolver.License.Xml.Schema.LicenseType.Client;
        public string ProductName => "Test";
        public DateTime? SubscriptionEndDate => null;
        /// <summary>
        /// A mutable list, so the validator can append errors that the test then reads back.
        /// </summary>
        public IList<EntitlementGroupError> ValidationErrors { get; init; } = new List<EntitlementGroupError>();
    }
}
