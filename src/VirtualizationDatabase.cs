using System;
using System.IO;
using System.Linq;

namespace InstallHypervisor
{
    /// <summary>
    /// The known UEFI variables that hold the virtualization switch, by motherboard and BIOS, in
    /// VirtualizationDatabase.csv beside the program.
    /// </summary>
    public static class VirtualizationDatabase
    {
        public record FirmwareVariable(string Name, Guid Guid, int BitOffset);

        /// <summary>
        /// Returns the variable for the "Manufacturer:Product" motherboard and SMBIOS version,
        /// null when the board is not listed. The motherboard may hold commas, the other columns
        /// don't.
        /// </summary>
        public static FirmwareVariable GetFirmwareVariable(string motherboard, string bios)
        {
            return File.ReadLines(Path.Combine(AppContext.BaseDirectory, "VirtualizationDatabase.csv"))
                .Skip(1)
                .Select(line => line.Split(','))
                .Where(fields => fields.Length >= 5 && string.Join(",", fields[..^4]) == motherboard
                                 && fields[^4] == bios)
                .Select(fields => new FirmwareVariable(fields[^3], Guid.Parse(fields[^2]), int.Parse(fields[^1])))
                .FirstOrDefault();
        }
    }
}
