using System;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    /// Installs and removes kernel drivers.
    /// </summary>
    public interface IDriverManager
    {
        /// <summary>
        /// Who installed the driver. HPE honours the driver's anti-rollback.
        /// </summary>
        public enum InstallSource
        {
            Undefined,
            HPE,
            OTHER,
        }

        bool IsInstalled(Driver driver);

        /// <summary>
        /// The version of the installed driver, null when unknown.
        /// </summary>
        Version InstalledVersion(Driver driver);

        /// <summary>
        /// The version of the driver's .sys file, null when unknown.
        /// </summary>
        Version InstallableVersion(Driver driver);

        bool Install(Driver driver);

        bool Uninstall(Driver driver);

        void SetInstallSource(Driver driver, InstallSource source);
    }
}
