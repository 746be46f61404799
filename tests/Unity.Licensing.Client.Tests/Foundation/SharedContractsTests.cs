/*
 * Checks when a client context is valid: both key names must be set and distinct, and each must
 * map to a non-blank value in the entitlement context. The user and machine identifiers are read
 * only from a valid context and are null otherwise.
 */
using System.Collections.Generic;
using Unity.Licensing.Server.Shared.Contracts;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class SharedContractsTests
    {
        [Theory]
        [InlineData("user", "machine", "jane", "m-1", true)]
        [InlineData("user", "USER", "jane", "m-1", false)]
        [InlineData("user", "machine", "jane", " ", false)]
        [InlineData("user", "machine", "", "m-1", false)]
        [InlineData(null, "machine", "jane", "m-1", false)]
        public void ClientContext_IsValid_NeedsDistinctKeysWithValues(string userKey, string machineKey, string user, string machine, bool valid)
        {
            // The rows cover a valid pair, keys that differ only by case, a whitespace machine
            // value, an empty user value and a missing user key; only the first is valid.
            var values = new Dictionary<string, string> { { machineKey, machine } };
            if (userKey != null)
                values[userKey] = user;
            var context = new ClientContext { UserIdentifierKey = userKey, MachineIdentifierKey = machineKey, EntitlementContext = values };

            Assert.Equal(valid, context.IsValid);
            Assert.Equal(valid ? user : null, context.UserIdentifier);
            Assert.Equal(valid ? machine : null, context.MachineIdentifier);
        }

        [Fact]
        public void ClientContext_WithoutEntries_IsNotValid()
        {
            // A default context and one with an empty dictionary both lack values for their keys.
            Assert.False(new ClientContext().IsValid);
            Assert.False(new ClientContext("user", "machine", new Dictionary<string, string>()).IsValid);
        }
    }
}
