/*
 * Wraps an operating-system handle and releases it through ReleaseHandle when owned; 0 and -1
 * count as invalid and are never released.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace ValteMex.SEUM.Common.Native
{
    [SuppressUnmanagedCodeSecurity]
    [HostProtection(MayLeakOnAbort = true)]
    public class SafeUserTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {

        /// <summary>
        /// Parameterless form lets interop marshaling create the handle and set its value from a
        /// native return.
        /// </summary>
        public SafeUserTokenHandle()
            : base(true)
        {
        }

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public SafeUserTokenHandle(IntPtr existingHandle, bool ownsHandle) : base(ownsHandle)
        {
            base.SetHandle(existingHandle);
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CloseHandle(handle);
        }


    }
}
