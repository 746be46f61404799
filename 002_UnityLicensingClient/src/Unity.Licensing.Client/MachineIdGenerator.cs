/*
 * Derives a machine identifier from legacy machine-binding values held by an entitlement context.
 * The values are concatenated, hashed and Base64-encoded. Which bindings are included depends on
 * the platform reported by the runtime info.
 */
using System;

using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    public class MachineIdGenerator
    {
        IRuntimeInfo m_RuntimeInfo;

        public MachineIdGenerator(IRuntimeInfo runtimeInfo)
        {
            m_RuntimeInfo = runtimeInfo;
        }

        public string GetMachineId(IContextProvider ctx)
        {
            // A null context yields an empty string rather than a hash.
            if(ctx == null)
            {
                return string.Empty;
            }
#pragma warning disable CA5350
            //Disaling CA5350 DoNotUseBrokenCryptographicAlgorithms : Weak hash algorithm currently used as part of Licensing Service protocol
            return Convert.ToBase64String(Unity.Licensing.Infrastructure.CommonUtils.ComputeSHA1Hash(GetMachineIdPart1(ctx) + GetMachineIdPart2(ctx)));
#pragma warning restore CA5350
        }

        string GetMachineIdPart1(IContextProvider ctx)
        {
            // The TryGetValue result is ignored, so the out value is used as returned even when
            // the key is absent.
            ctx.TryGetValue("Legacy.MachineBinding1", out var machineIdPart1);
            return machineIdPart1;
        }

        /// <summary>
        /// On Windows, binding 4 is always appended to binding 2. On macOS, binding 5 is appended
        /// only when binding 2 is blank and binding 5 is not. Other platforms use binding 2 alone.
        /// </summary>
        string GetMachineIdPart2(IContextProvider ctx)
        {
            ctx.TryGetValue("Legacy.MachineBinding2", out var machineIdPart2);
            var machineIdPart = machineIdPart2;
            if(m_RuntimeInfo.IsWindows)
            {
                ctx.TryGetValue("Legacy.MachineBinding4", out var machineIdPart4);
                machineIdPart += machineIdPart4;
            }
            else if(m_RuntimeInfo.IsOSX && string.IsNullOrWhiteSpace(machineIdPart2))
            {
                ctx.TryGetValue("Legacy.MachineBinding5", out var machineIdPart5);
                if(!string.IsNullOrWhiteSpace(machineIdPart5))
                {
                    machineIdPart += machineIdPart5;
                }
            }
            return machineIdPart;
        }
    }
}
