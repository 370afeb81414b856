/*
 * Checks turning on virtualization by setting one bit of a firmware variable. It does this end to
 * end on a machine whose WMI files describe a board, and directly through VirtualizationEnabler
 * with an in-memory IFirmware. The exit codes for a listed board, a missing variable, and an
 * unlisted board with and without an OEM database stage are pinned here.
 */
using System;
using System.IO;
using Xunit;

namespace InstallHypervisor.Tests
{
    /// <summary>
    /// Turning on virtualization from the database or through the OEM database, and
    /// the rules of VirtualizationEnabler.
    /// </summary>
    public class VirtualizationTests
    {
        /// <summary>
        /// Path of the variable file under the machine's folder, named by the variable name and
        /// GUID that the appended database row gives.
        /// </summary>
        private const string Variable = "firmware/Setup-ec87d643-eba4-4bb5-a1e5-3f3e36b20da9";

        /// <summary>
        /// A machine with a motherboard and BIOS in WMI, on which --whpx succeeds.
        /// </summary>
        private static Machine MachineWithBoard()
        {
            var machine = new Machine();
            Directory.CreateDirectory(machine.PathOf("wmi"));
            File.WriteAllText(machine.PathOf("wmi/Win32_BaseBoard"), "Manufacturer=Acme, Inc.\nProduct=X1\n");
            File.WriteAllText(machine.PathOf("wmi/Win32_BIOS"), "SMBIOSBIOSVersion=1.2\n");
            File.WriteAllText(machine.PathOf("features"), "HypervisorPlatform Installed\n");
            return machine;
        }

        [Fact]
        public void SetsTheBitOfTheVariableListedForTheBoard()
        {
            // The database is the copy in the build output that every run reads, so the appended
            // row is removed again in the finally block; the assembly's tests run one at a time,
            // so no other run sees it.
            var database = Path.Combine(Machine.RepositoryRoot, "src/bin/Debug/net10.0-windows/VirtualizationDatabase.csv");
            var original = File.ReadAllText(database);
            File.AppendAllText(database, "Acme, Inc.:X1,1.2,Setup,ec87d643-eba4-4bb5-a1e5-3f3e36b20da9,11\n");
            try
            {
                using var machine = MachineWithBoard();
                Directory.CreateDirectory(machine.PathOf("firmware"));
                File.WriteAllBytes(machine.PathOf(Variable), new byte[] { 1, 2, 3 });

                Assert.Equal(0, machine.Run("--whpx", "--enable-virtualization").ExitCode);
                // Bit offset 11 falls in byte 1 as bit 3 (11 = 8 + 3), so the middle byte goes
                // from 2 to 10 and the others stay unchanged.
                Assert.Equal(new byte[] { 1, 2 | 8, 3 }, File.ReadAllBytes(machine.PathOf(Variable)));

                File.Delete(machine.PathOf(Variable));
                Assert.Equal(3, machine.Run("--whpx", "--enable-virtualization").ExitCode);
            }
            finally
            {
                File.WriteAllText(database, original);
            }
        }

        [Fact]
        public void AnUnlistedBoardGoesToTheOemDatabaseOnlyWithAStage()
        {
            using var machine = MachineWithBoard();

            Assert.Equal(2, machine.Run("--whpx", "--enable-virtualization").ExitCode);
            Assert.Equal(8, machine.Run("--whpx", "--enable-virtualization", "--oemdb-stage", "0").ExitCode);
            machine.Environment["OEMDB_RESULT"] = "10";
            Assert.Equal(15, machine.Run("--whpx", "--enable-virtualization", "--oemdb-stage", "0").ExitCode);
        }

        /// <summary>
        /// The variable holds two bytes, 0 and 2. Offset 9 is bit 1 of byte 1, which is already
        /// set, so the result is true with no write. Offset 16 lies past the 16 bits of the value,
        /// so the result is false with no write.
        /// </summary>
        [Theory]
        [InlineData(9, true, false)]
        [InlineData(16, false, false)]
        public void WritesOnlyABitThatIsClearAndInsideTheValue(int bitOffset, bool expected, bool written)
        {
            var firmware = new MemoryFirmware();

            Assert.Equal(expected, VirtualizationEnabler.EnableVirtualization(firmware, "Setup", Guid.Empty, bitOffset));
            Assert.Equal(written, firmware.Written);
        }

        private class MemoryFirmware : IFirmware
        {
            public bool Written;

            public IFirmware.Variable GetFirmwareVariable(string name, Guid guid) =>
                new IFirmware.Variable(name, guid, new byte[] { 0, 2 });

            public bool TrySetFirmwareVariable(IFirmware.Variable firmwareVariable) => Written = true;
        }
    }
}
