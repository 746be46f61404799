using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.Platform;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public class ContextProviderTests
    {
        [Fact]
        public void SystemInformation_GivesTheKeysTheActivationRequestReads()
        {
            var context = new SystemInformationContextProvider(PlatformHelper.RuntimeInfo).Dump();

            foreach (var key in new[] { "DeviceModel", "SystemLanguageISO", "DeviceName", "OperatingSystem", "ProcessorType", "FirstPhysicalAddress" })
            {
                Assert.False(string.IsNullOrEmpty(context[key]), key);
            }

            Assert.Equal(Environment.MachineName, context["DeviceName"]);
            Assert.Equal(Environment.ProcessorCount.ToString(), context["ProcessorCount"]);
            Assert.True(int.Parse(context["PhysicalMemoryMB"]) > 0);
            Assert.True(int.Parse(context["OperatingSystemNumeric"]) > 0);
        }

        [Fact]
        public void LinuxMachineBindings_AreThisMachinesAndStable()
        {
            var first = new LegacyMachineBindingsContextProvider(new LinuxLegacyMachineBindings()).Dump();
            var second = new LegacyMachineBindingsContextProvider(new LinuxLegacyMachineBindings()).Dump();

            Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), first["Legacy.MachineBinding1"]);
            Assert.Contains(first["Legacy.MachineBinding5"], CommonUtils.GetMacAddresses());
            Assert.Equal(first, second);
        }

        [Fact]
        public void Environment_GivesTheUserName()
        {
            Assert.Equal(Environment.UserName, new EnvironmentContextProvider(NullLogger<EnvironmentContextProvider>.Instance).GetValue("EnvironmentUser"));
        }

        [Fact]
        public void Composite_EarlierChildWins_AndKeysAreDistinct()
        {
            var composite = new CompositeContextProvider();
            composite.ChildProviders.Add(new DictionaryContextProvider(new() { { "A", "first" }, { "B", "b" } }));
            composite.ChildProviders.Add(new DictionaryContextProvider(new() { { "A", "second" }, { "C", "c" } }));

            Assert.Equal(new Dictionary<string, string> { { "A", "first" }, { "B", "b" }, { "C", "c" } }, composite.Dump());
            Assert.Equal("first", composite.WithCaching().GetValue("A"));
            Assert.Null(composite.GetValueOrNull("D"));
            Assert.Throws<KeyNotFoundException>(() => composite.GetValue("D"));
        }
    }
}
