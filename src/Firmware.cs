using System;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Google.Play.Games.Logging;

namespace InstallHypervisor
{
    /// <summary>
    /// Class that gets and sets UEFI firmware variables. Code taken from 
    /// https://docs.microsoft.com/en-us/windows/win32/uefi/accessing-uefi-variables
    /// updated according to
    /// https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-getfirmwareenvironmentvariablea
    /// The main relevant parameter of the variable is the GUID, not namespace. The allocated
    /// 1024 bytes size is not respected, so the value array size is set to 8192.
    /// </summary>
    public class Firmware : IFirmware
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        ////////////////////////////// LOCAL DECLARATIONS ///////////////////////////////

        private struct TOKEN_PRIVILEGES
        {
            /// <summary>
            /// Native TOKEN_PRIVILEGES is a count followed by one LUID_AND_ATTRIBUTES. That entry
            /// is flattened to three ints: LUID low, LUID high, attributes.
            /// </summary>
            public int PrivilegeCount;
            /// <summary>
            /// SizeConst=3 lays the ints inline, so only one privilege entry fits.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
            public int[] Privileges;
        }

        /// Store the requested data
        private const int MaxValueLength = 8192;
        /// Marks the privilege as enabled in the access token
        private const int SePrivilegeEnabled = 0x00000002;
        /// Used to enable firmware environment privileges
        private const int TokenAdjustPrivileges = 0x00000020;
        /// Indicates that the query access is needed by the caller
        private const int TokenQuery         = 0x00000008;
        /// Used to access UEFI variables 
        private const string SeSystemEnvironmentName = "SeSystemEnvironmentPrivilege";

        /// Constructor
        public Firmware()
        {
            // The constructor throws unless SeSystemEnvironmentPrivilege is enabled, because
            // firmware variable reads and writes fail without it.
            Require.True(TryAcquireSystemEnvironmentPrivilege(),
                    "Could not acquire system environment privileges.");
        }

        /// <summary>
        /// Get the value of the firmware's variable.
        /// </summary>
        public unsafe IFirmware.Variable GetFirmwareVariable(string name, Guid guid)
        {
            // A variable longer than 8192 bytes does not fit. The API then returns 0 and the read
            // is reported as failed.
            byte[] value = new byte[MaxValueLength];

            fixed (byte *astrValue = &value[0])
            {
                _log.Debug($"reading '{guid}'/'{name}'");

                // The triple braces yield the GUID wrapped in one pair of braces. The doubled
                // braces are escapes inside the interpolated string.
                uint size = Kernel32NativeMethods.Instance.GetFirmwareEnvironmentVariable(
                           name, $"{{{guid}}}", new IntPtr(astrValue), (uint) value.Length);

                // The return value is the byte count, and 0 means failure. A variable that exists
                // but has zero length is therefore also treated as failed.
                if (size > 0)
                {
                    _log.Info($"reading variable '{guid}/{name}' succeeded.");

                    // Only the returned length is copied, so writing Value back keeps the
                    // variable's original size.
                    byte[] trimValue = new byte[size];
                    Array.Copy(value, trimValue, size);
                    return new IFirmware.Variable(name, guid, trimValue);
                }
                else
                {
                    _log.Error($"reading variable '{guid}/{name}' failed: {Marshal.GetLastWin32Error()}");
                }
            }
            return null;
        }

        /// <summary>
        /// Sets a value to the firmware's variable.
        /// </summary>
        public unsafe bool TrySetFirmwareVariable(IFirmware.Variable firmwareVariable)
        {
            // Pinning the first element throws on a null or empty Value, so at least one byte is
            // required.
            fixed (byte *astrValue = &firmwareVariable.Value[0])
            {
                string variableName = firmwareVariable.Name;
                 Guid variableGuid  = firmwareVariable.Guid;

                _log.Debug($"setting '{variableGuid}'/'{variableName}'");

                // Writes exactly Value.Length bytes, using the same braced GUID form as the read.
                bool bRes = Kernel32NativeMethods.Instance.SetFirmwareEnvironmentVariable(
                   variableName, $"{{{variableGuid}}}", new IntPtr(astrValue), (uint) firmwareVariable.Value.Length);

                if (bRes)
                {
                    _log.Info($"setting variable '{variableGuid}/{variableName}' succeeded.");
                }
                else
                {
                    _log.Error($"setting variable '{variableGuid}/{variableName}' failed: {Marshal.GetLastWin32Error()}");
                }
                return bRes;
            }
        }

        /// <summary>
        /// Enables the privilege needed to access firmware environment variables.
        /// </summary>
        private bool TryAcquireSystemEnvironmentPrivilege()
        {
            return TrySetPrivilege(SeSystemEnvironmentName, true);
        }

        /// <summary>
        /// Enables or disables a privilege in the process access token
        /// </summary>
        private bool TrySetPrivilege(string privilegeName, bool enablePrivilege)
        {
            IKernel32NativeMethods.LUID luidStruct = new IKernel32NativeMethods.LUID();
            // A null system name looks up the LUID on the local machine.
            if (!Kernel32NativeMethods.Instance.LookupPrivilegeValue(null, privilegeName, ref luidStruct))
            {
                return false;
            }

            Process currentProcess = Process.GetCurrentProcess();
            if (currentProcess.Handle == IntPtr.Zero)
            {
                return false;
            }

            IntPtr hToken = IntPtr.Zero;
            // Adjusting privileges needs both query and adjust-privileges access on the token.
            if (Kernel32NativeMethods.Instance.OpenProcessToken(currentProcess.Handle,
                TokenQuery | TokenAdjustPrivileges, ref hToken) == 0)
            {
                return false;
            }

            IntPtr newState = IntPtr.Zero;
            try
            {
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
                tp.PrivilegeCount = 1;
                // The order must match LUID_AND_ATTRIBUTES: low part, high part, attributes.
                // Attribute 0 leaves the privilege disabled.
                tp.Privileges = new int[] { luidStruct.LowPart, luidStruct.HighPart,
                    enablePrivilege ? SePrivilegeEnabled : 0 };
                // 256 bytes is more than the 12 the structure uses. The same 256 is passed below
                // as the buffer length.
                newState = Marshal.AllocHGlobal(256);
                Marshal.StructureToPtr(tp, newState, true);

                int returnLength = 0;
                // AdjustTokenPrivileges can return nonzero without assigning the privilege. The
                // extra last-error check of 0 is what confirms it took effect.
                return Kernel32NativeMethods.Instance.AdjustTokenPrivileges(hToken, 0, newState,
                           256, IntPtr.Zero, ref returnLength) != 0
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally
            {
                // Runs on every path out of the try, so the buffer and token handle are always
                // released.
                if (newState != IntPtr.Zero)
                    Marshal.FreeHGlobal(newState);
                if (hToken != IntPtr.Zero)
                    Kernel32NativeMethods.Instance.CloseHandle(hToken);
            }
        }
    }
}
