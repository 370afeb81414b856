/*
 * Checks installing and uninstalling the GHAXM driver by running the program against driver
 * folders whose ghaxm.sys carries a known file version, and checks GhaxmInstaller on its own
 * against a recording IDriverManager. The end-to-end tests read the installed file under
 * System32/drivers and the service record under services, both inside the machine's folder. The
 * theory pins the order in which GhaxmInstaller sets the install source, checks the version and
 * installs, and the result it returns in each case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Google.Play.Games.DriverUtils;
using Xunit;

namespace InstallHypervisor.Tests
{
    /// <summary>
    /// Installing and uninstalling the GHAXM driver, and the rules of GhaxmInstaller.
    /// </summary>
    public class GhaxmTests
    {
        /// <summary>
        /// A driver folder whose ghaxm.sys is a copy of the assembly, so that it has its version.
        /// </summary>
        private static string DriverDir(Machine machine, Type typeOfAssembly)
        {
            // The folder is named after the assembly, so the two assemblies used below get
            // separate folders, and copying the assembly file as ghaxm.sys gives the driver that
            // assembly's file version.
            var driverDir = machine.PathOf(typeOfAssembly.Assembly.GetName().Name);
            Directory.CreateDirectory(driverDir);
            File.Copy(typeOfAssembly.Assembly.Location, Path.Combine(driverDir, "ghaxm.sys"));
            return driverDir;
        }

        [Fact]
        public void InstallReplacesOnlyAnotherVersion()
        {
            using var machine = new Machine();
            var firstDir = DriverDir(machine, typeof(Assert));
            var secondDir = DriverDir(machine, typeof(Program));
            var installed = machine.PathOf("System32/drivers/ghaxm.sys");

            Assert.Equal(0, machine.Run("--ghaxm", "--driver-dir", firstDir).ExitCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(firstDir, "ghaxm.sys")), File.ReadAllBytes(installed));
            Assert.Contains("STATE RUNNING", File.ReadAllText(machine.PathOf("services/ghaxm")));

            // A second run from the same folder must find the installed version equal and skip
            // creating the service.
            var (exitCode, output) = machine.Run("--ghaxm", "--driver-dir", firstDir);
            Assert.Equal(0, exitCode);
            Assert.Contains("Not installing driver since current version same", output);
            Assert.DoesNotContain("sc.exe create", output);

            // Switching to a folder built from another assembly must replace the file, shown by
            // the installed file's version now matching that assembly's version.
            Assert.Equal(0, machine.Run("--ghaxm", "--driver-dir", secondDir).ExitCode);
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(),
                FileVersionInfo.GetVersionInfo(installed).FileVersion);
            Assert.Contains("STATE RUNNING", File.ReadAllText(machine.PathOf("services/ghaxm")));
        }

        [Fact]
        public void UninstallRemovesTheInstalledDriver()
        {
            using var machine = new Machine();
            var driverDir = DriverDir(machine, typeof(Assert));
            Assert.Equal(0, machine.Run("--ghaxm", "--driver-dir", driverDir).ExitCode);

            Assert.Equal(0, machine.Run("--ghaxm", "--uninstall", "--driver-dir", driverDir).ExitCode);
            Assert.False(File.Exists(machine.PathOf("services/ghaxm")));
            Assert.False(File.Exists(machine.PathOf("System32/drivers/ghaxm.sys")));

            // Uninstalling again, once the driver file and its service record are gone, fails with
            // exit code 1.
            var (exitCode, output) = machine.Run("--ghaxm", "--uninstall", "--driver-dir", driverDir);
            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to uninstall driver", output);
        }

        /// <summary>
        /// In the first row the installed 1.0 is below the installable 2.0 that
        /// RecordingDriverManager returns, so an install follows and the source is set back to
        /// OTHER. In the second, equal versions end it after the check and it still returns true.
        /// In the third, nothing is installed, so neither the source nor the version is touched,
        /// and the failed Install gives false.
        /// </summary>
        [Theory]
        [InlineData(true, "1.0", true, "SetInstallSource HPE, InstalledVersion, Install, SetInstallSource OTHER")]
        [InlineData(true, "2.0", true, "SetInstallSource HPE, InstalledVersion")]
        [InlineData(false, "1.0", false, "Install")]
        public void InstallSourceIsHpeBeforeTheVersionCheckAndTheCallersAfterAnInstall(bool isInstalled,
            string installedVersion, bool installs, string calls)
        {
            var driverManager = new RecordingDriverManager
            {
                Installed = isInstalled, Version = Version.Parse(installedVersion), Installs = installs
            };

            var result = new GhaxmInstaller(driverManager, "drivers")
                .EnsureGhaxmInstalled(IDriverManager.InstallSource.OTHER);

            Assert.Equal(installs, result);
            Assert.Equal(calls, string.Join(", ", driverManager.Calls));
        }

        /// <summary>
        /// Records in order every call except IsInstalled and InstallableVersion, so the theory can
        /// compare the sequence; Uninstall is never called here.
        /// </summary>
        private class RecordingDriverManager : IDriverManager
        {
            public bool Installed;
            public Version Version;
            public bool Installs;
            public readonly List<string> Calls = new List<string>();

            public bool IsInstalled(Driver driver) => Installed;

            public Version InstalledVersion(Driver driver)
            {
                Calls.Add("InstalledVersion");
                return Version;
            }

            public Version InstallableVersion(Driver driver) => new Version(2, 0);

            public bool Install(Driver driver)
            {
                Calls.Add("Install");
                return Installs;
            }

            public bool Uninstall(Driver driver) => throw new NotImplementedException();

            public void SetInstallSource(Driver driver, IDriverManager.InstallSource source) =>
                Calls.Add($"SetInstallSource {source}");
        }
    }
}
