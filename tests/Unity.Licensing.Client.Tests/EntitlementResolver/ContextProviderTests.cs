/*
 * Checks how a composite context provider merges its children: the first child holding a key
 * supplies its value, each key is reported once, and a missing key yields null or throws depending
 * on the lookup used.
 */
using Unity.Licensing.EntitlementContext;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public class ContextProviderTests
    {
        [Fact]
        public void Composite_EarlierChildWins_AndKeysAreDistinct()
        {
            var composite = new CompositeContextProvider();
            composite.ChildProviders.Add(new DictionaryContextProvider(new() { { "A", "first" }, { "B", "b" } }));
            composite.ChildProviders.Add(new DictionaryContextProvider(new() { { "A", "second" }, { "C", "c" } }));

            // "A" is in both children, so only the first child's value "first" appears, while B
            // and C each come from the one child that has them.
            Assert.Equal(new Dictionary<string, string> { { "A", "first" }, { "B", "b" }, { "C", "c" } }, composite.Dump());
            Assert.Equal("first", composite.WithCaching().GetValue("A"));
            Assert.Null(composite.GetValueOrNull("D"));
            Assert.Throws<KeyNotFoundException>(() => composite.GetValue("D"));
        }
    }
}
