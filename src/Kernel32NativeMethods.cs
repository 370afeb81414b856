/*
 * Wraps the Win32 functions for UEFI firmware variables and process token privileges behind
 * IKernel32NativeMethods. Each instance method forwards its arguments unchanged to a private
 * P/Invoke declaration and returns its result as is, so the return conventions are those of Win32.
 * Callers normally use the shared Instance; code written against the interface can be handed
 * another implementation.
 */
using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// Calls kernel32 and advapi32. Errors are left for Marshal.GetLastWin32Error.
    /// </summary>
    public class Kernel32NativeMethods : IKernel32NativeMethods
    {
        /// <summary>
        /// The class has no fields, so every caller can share this one object.
        /// </summary>
        public static IKernel32NativeMethods Instance { get; } = new Kernel32NativeMethods();

        /// <summary>
        /// CharSet.Unicode marshals the name and GUID as UTF-16, matching the W entry point; the
        /// GUID is passed as a string in braces form, not as a Guid.
        /// </summary>
        public uint GetFirmwareEnvironmentVariable(string name, string guid, IntPtr buffer, uint size) =>
            GetFirmwareEnvironmentVariableW(name, guid, buffer, size);

        public bool SetFirmwareEnvironmentVariable(string name, string guid, IntPtr value, uint size) =>
            SetFirmwareEnvironmentVariableW(name, guid, value, size);

        /// <summary>
        /// ref passes the LUID by address, so the native call fills LowPart and HighPart in the
        /// caller's struct.
        /// </summary>
        public bool LookupPrivilegeValue(string systemName, string name, ref IKernel32NativeMethods.LUID luid) =>
            LookupPrivilegeValueW(systemName, name, ref luid);

        /// <summary>
        /// Returns the native BOOL as an int: nonzero is success, 0 is failure.
        /// </summary>
        public int OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle) =>
            NativeOpenProcessToken(processHandle, desiredAccess, ref tokenHandle);

        /// <summary>
        /// Nonzero does not mean every privilege was granted: AdjustTokenPrivileges also succeeds
        /// when some are not assigned, and then the last error is ERROR_NOT_ALL_ASSIGNED.
        /// </summary>
        public int AdjustTokenPrivileges(IntPtr tokenHandle, int disableAllPrivileges, IntPtr newState,
            int bufferLength, IntPtr previousState, ref int returnLength) =>
            NativeAdjustTokenPrivileges(tokenHandle, disableAllPrivileges, newState, bufferLength, previousState,
                ref returnLength);

        public bool CloseHandle(IntPtr handle) => NativeCloseHandle(handle);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFirmwareEnvironmentVariableW(string name, string guid, IntPtr buffer,
            uint size);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetFirmwareEnvironmentVariableW(string name, string guid, IntPtr value,
            uint size);

        /// <summary>
        /// EntryPoint names the native function because the managed name differs from it; the
        /// advapi32 imports below use the same approach.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "CloseHandle", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool NativeCloseHandle(IntPtr handle);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValueW(string systemName, string name,
            ref IKernel32NativeMethods.LUID luid);

        [DllImport("advapi32", EntryPoint = "OpenProcessToken", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int NativeOpenProcessToken(IntPtr processHandle, int desiredAccess,
            ref IntPtr tokenHandle);

        [DllImport("advapi32", EntryPoint = "AdjustTokenPrivileges", SetLastError = true,
            CharSet = CharSet.Unicode)]
        private static extern int NativeAdjustTokenPrivileges(IntPtr tokenHandle, int disableAllPrivileges,
            IntPtr newState, int bufferLength, IntPtr previousState, ref int returnLength);
    }
}
