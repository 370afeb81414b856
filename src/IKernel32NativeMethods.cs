using System;

namespace Google.Hpe.Utils.SystemNative
{
    /// <summary>
    /// The Win32 calls that read and write UEFI firmware variables and enable the privilege
    /// they need.
    /// </summary>
    public interface IKernel32NativeMethods
    {
        /// <summary>
        /// A locally unique identifier, as LookupPrivilegeValue fills it.
        /// </summary>
        public struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Returns the number of bytes read into the buffer, 0 on failure.
        /// </summary>
        uint GetFirmwareEnvironmentVariable(string name, string guid, IntPtr buffer, uint size);

        bool SetFirmwareEnvironmentVariable(string name, string guid, IntPtr value, uint size);

        bool LookupPrivilegeValue(string systemName, string name, ref LUID luid);

        int OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        int AdjustTokenPrivileges(IntPtr tokenHandle, int disableAllPrivileges, IntPtr newState,
            int bufferLength, IntPtr previousState, ref int returnLength);

        bool CloseHandle(IntPtr handle);
    }
}
