/*
 * Wraps a CoreFoundation reference so the runtime calls CFRelease once, when the handle is
 * disposed or finalized.
 */
using System;
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform
{
    /// <summary>
    /// A CoreFoundation object reference (macOS), released with CFRelease.
    /// </summary>
    internal class SafeCFHandle : SafeHandle
    {
        /// <summary>
        /// The parameterless constructor lets interop marshaling create the wrapper; it starts at
        /// zero and owns the handle it receives.
        /// </summary>
        public SafeCFHandle()
            : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Because zero counts as invalid, ReleaseHandle is skipped for it.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            Interop.CoreFoundation.CFRelease(handle);
            return true;
        }
    }
}
