/*
 * Drives the Service Control Manager by running sc.exe and judging each step by its exit code, and
 * reads driver versions from the file version of .sys files. Install removes any existing service,
 * copies the .sys file over the copy under System32\drivers, then creates a demand-start kernel
 * service pointing at that copy and starts it. Uninstall deletes the service and then the file.
 * InstalledPath ties these methods to one location, so the installed version is read from that
 * copy rather than from the service configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using Google.Hpe.Utils;
using Microsoft.Win32;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    /// Manages a driver as a kernel service of the Service Control Manager, through sc.exe. The
    /// installed copy is %SystemRoot%\System32\drivers\&lt;name&gt;.sys.
    /// </summary>
    public class DriverManager : IDriverManager
    {
        public bool IsInstalled(Driver driver)
        {
            return ProcessUtils.Run("sc.exe", $"query {driver.Name}") == 0;
        }

        public Version InstalledVersion(Driver driver)
        {
            return FileVersion(InstalledPath(driver));
        }

        public Version InstallableVersion(Driver driver)
        {
            return FileVersion(driver.SysFilePath);
        }

        /// <summary>
        /// Replaces a service already there, then creates and starts it from a new copy.
        /// </summary>
        public bool Install(Driver driver)
        {
            if (IsInstalled(driver))
            {
                // The exit codes of stop and delete are not checked, so Install goes on to the
                // copy even when they fail.
                ProcessUtils.Run("sc.exe", $"stop {driver.Name}");
                ProcessUtils.Run("sc.exe", $"delete {driver.Name}");
            }
            var installedPath = InstalledPath(driver);
            // Overwrite is true, so an older installed copy is replaced; a locked or missing file
            // throws here instead of making Install return false.
            File.Copy(driver.SysFilePath, installedPath, true);
            // && short-circuits, so start runs only when create returned 0.
            return ProcessUtils.Run("sc.exe",
                       $"create {driver.Name} type= kernel start= demand binPath= \"{installedPath}\"") == 0
                   && ProcessUtils.Run("sc.exe", $"start {driver.Name}") == 0;
        }

        public bool Uninstall(Driver driver)
        {
            ProcessUtils.Run("sc.exe", $"stop {driver.Name}");
            // Only a failed delete returns false and leaves the file in place; a failed stop, for
            // example of a service that is not running, is ignored.
            if (ProcessUtils.Run("sc.exe", $"delete {driver.Name}") != 0)
            {
                return false;
            }
            File.Delete(InstalledPath(driver));
            return true;
        }

        public void SetInstallSource(Driver driver, IDriverManager.InstallSource source)
        {
            RegistryUtils.SetRegistryValue($@"SYSTEM\CurrentControlSet\Services\{driver.Name}", "InstallSource",
                source.ToString(), RegistryValueKind.String, RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private static string InstalledPath(Driver driver)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "drivers",
                driver.Name + ".sys");
        }

        private static Version FileVersion(string path)
        {
            return File.Exists(path) && Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion,
                out var version) ? version : null;
        }
    }
}
