using System;
using System.Management;
using Google.Play.Games.Logging;

namespace Google.Hpe.HardwareInfo
{
    /// <summary>
    /// Reads the hardware description from WMI.
    /// </summary>
    public static class Retriever
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Fills the entry from the first Win32_BaseBoard instance. False, with the entry left as
        /// it was, when there is none or WMI fails.
        /// </summary>
        public static bool TryGetMotherboardEntryFromWmi(ref MotherboardEntry entry)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard"))
                {
                    foreach (ManagementBaseObject board in searcher.Get())
                    {
                        entry = new MotherboardEntry
                        {
                            Manufacturer = board["Manufacturer"]?.ToString(),
                            Product = board["Product"]?.ToString(),
                        };
                        return true;
                    }
                }
                _log.Warn($"No motherboard found in WMI");
            }
            catch (Exception e)
            {
                _log.Error($"Could not read the motherboard from WMI: {e:full}");
            }
            return false;
        }

        /// <summary>
        /// Reads the SMBIOS version from Win32_BIOS. Never null: an empty entry on failure.
        /// </summary>
        public static BiosEntry GetBiosEntryFromWmi()
        {
            var entry = new BiosEntry();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                {
                    foreach (ManagementBaseObject bios in searcher.Get())
                    {
                        entry.SmBiosVersion = bios["SMBIOSBIOSVersion"]?.ToString();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"Could not read the BIOS from WMI: {e:full}");
            }
            return entry;
        }
    }
}
