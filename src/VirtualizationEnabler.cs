using System;
using System.Runtime.InteropServices;
using Google.Play.Games.Logging;

namespace InstallHypervisor
{
    /// <summary>
    /// Turns on CPU virtualization in the UEFI firmware.
    /// </summary>
    public static class VirtualizationEnabler
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Sets the bit at bitOffset of the variable's value, writing it only when the bit was
        /// clear. False when the variable can't be read, is too short or can't be written.
        /// </summary>
        public static bool EnableVirtualization(IFirmware firmware, string name, Guid guid, int bitOffset)
        {
            var variable = firmware.GetFirmwareVariable(name, guid);
            if (variable == null)
            {
                return false;
            }
            int byteIndex = bitOffset / 8;
            byte mask = (byte)(1 << (bitOffset % 8));
            if (byteIndex >= variable.Value.Length)
            {
                _log.Error($"Bit {bitOffset} is past the {variable.Value.Length} bytes of {name}");
                return false;
            }
            if ((variable.Value[byteIndex] & mask) != 0)
            {
                _log.Info($"Virtualization is already enabled in {name}");
                return true;
            }
            variable.Value[byteIndex] |= mask;
            return firmware.TrySetFirmwareVariable(variable);
        }

        /// <summary>
        /// Enables virtualization through the OEM database library. 0 is success, other values
        /// are its error codes.
        /// </summary>
        [DllImport("VirtualizationOemDb")]
        public static extern UInt32 EnableVirtualizationOemDb(int stage);
    }
}
