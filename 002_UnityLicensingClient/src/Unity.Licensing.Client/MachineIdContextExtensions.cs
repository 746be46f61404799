using System;
using Unity.Licensing.Client;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext
{
    /// <summary>
    /// Machine identifiers computed from the legacy machine bindings of a context.
    /// </summary>
    public static class MachineIdContextExtensions
    {
        /// <summary>
        /// Hardware ID 1, as <see cref="MachineIdGenerator"/> computes it; <paramref name="runtimeInfo"/> defaults to the current platform.
        /// </summary>
        public static string GetMachineId(this IContextProvider context, IRuntimeInfo runtimeInfo = null)
        {
            return new MachineIdGenerator(runtimeInfo ?? PlatformHelper.RuntimeInfo).GetMachineId(context);
        }

        /// <summary>
        /// Hardware ID 2 (Windows 10 or later): the SHA1 of machine binding 1 and the MAC address of machine binding 5.
        /// </summary>
        public static string GetMachineId2(this IContextProvider context)
        {
            // A null context yields an empty string instead of a hash, so callers must treat empty
            // as "no identifier".
            if (context == null)
            {
                return string.Empty;
            }

            // A missing binding is concatenated as null, which C# treats as an empty string, so
            // the hash is still computed from whichever binding is present.
            context.TryGetValue("Legacy.MachineBinding1", out var machineBinding1);
            context.TryGetValue("Legacy.MachineBinding5", out var machineBinding5);
#pragma warning disable CA5350
            // Weak hash algorithm used as part of the Licensing Service protocol, as in MachineIdGenerator
            return Convert.ToBase64String(Unity.Licensing.Infrastructure.CommonUtils.ComputeSHA1Hash(machineBinding1 + machineBinding5));
#pragma warning restore CA5350
        }
    }
}
