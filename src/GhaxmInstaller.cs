using Google.Play.Games.DriverUtils;
using Google.Hpe.Utils;
using System.IO;
using Google.Play.Games.Logging;

namespace InstallHypervisor
{
    /// <summary>
    /// Handles installing and uninstalling Ghaxm
    /// </summary>
    public class GhaxmInstaller
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IDriverManager _driverManager;
        private readonly string _driverDir;

        /// <summary>
        /// Creates a new GhaxmInstaller
        /// </summary>
        /// <param name="driverManager">
        /// The driver manager to use.
        /// </param>
        /// <param name="driverDir">
        /// The directory containing the driver .sys.
        /// If unset, assumes the driver is in the same directory as the executable.
        /// </param>
        public GhaxmInstaller(IDriverManager driverManager, string driverDir = null)
        {
            _driverManager = Require.NotNull(driverManager);
            _driverDir = driverDir ?? Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Ensures Ghaxm has been installed.
        /// If the driver was already installed at the same version, will not re-install.
        /// Updates the install source to be HPE if the driver is already installed.
        /// Returns true if Ghaxm was successfully installed, false otherwise.
        /// </summary>
        public bool EnsureGhaxmInstalled(IDriverManager.InstallSource source)
        {
            // The driver description is rebuilt from _driverDir on every call.
            var driver = Driver.Ghaxm(_driverDir);

            // An installed driver gets source HPE before the version check. If versions differ, it
            // falls through to Install. On success the source is then overwritten with the
            // caller's source, so HPE remains only when versions match or Install fails.
            if (_driverManager.IsInstalled(driver))
            {
                // We don't need to reinstall the driver, but we should update the install source.
                // This is in particular because, if the driver was installed with an install source of OTHER, then once the driver is installed,
                // Other drivers could get installed because the anti-rollback isn't honored. By setting the source to HPE, we can take
                // advantage of the anti-rollback logic.
                _driverManager.SetInstallSource(driver, IDriverManager.InstallSource.HPE);
                // Only equality stops the reinstall. Any difference, older or newer, goes on to
                // Install.
                if (_driverManager.InstalledVersion(driver) == _driverManager.InstallableVersion(driver))
                {
                    _log.Warn($"Not installing driver since current version same");
                    return true;
                }
            }
            if (!_driverManager.Install(driver))
            {
                _log.Warn($"Failed to install driver {driver.SysFilePath}");
                return false;
            }
            // The source is set only after a successful Install.
            _driverManager.SetInstallSource(driver, source);
            return true;
        }

        /// <summary>
        /// Uninstalls Ghaxm.
        /// </summary>
        public bool Uninstall()
        {
            var driver = Driver.Ghaxm(_driverDir);
            if (!_driverManager.Uninstall(driver))
            {
                // InstalledVersion is read after the failed uninstall, so it logs whatever version
                // remains.
                _log.Warn($"Failed to uninstall driver {driver.SysFilePath} version", $"{_driverManager.InstalledVersion(driver)}");
                return false;
            }
            return true;
        }
    }
}
