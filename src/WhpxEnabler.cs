using System.Linq;
using System.Windows;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace InstallHypervisor
{
    /// <summary>
    /// Enables the Windows Hypervisor Platform feature and makes the hypervisor start at boot.
    /// </summary>
    public class WhpxEnabler
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private const string FeatureName = "HypervisorPlatform";

        private readonly IPopupService _popupService;
        private readonly IDism _dism;
        private readonly ISystemRestore _systemRestore;

        /// <summary>
        /// Set once this run has enabled the feature, which takes effect after a restart.
        /// </summary>
        private bool _restartNeeded;

        public WhpxEnabler(IPopupService popupService, IDism dism, ISystemRestore systemRestore)
        {
            _popupService = popupService;
            _dism = dism;
            _systemRestore = systemRestore;
        }

        /// <summary>
        /// Enables the feature and its parents unless it is installed already, after creating a
        /// restore point. False when the system has no such feature.
        /// </summary>
        public bool EnsureWhpxEnabled()
        {
            using (var session = _dism.OpenOnlineSession())
            {
                if (!_dism.GetAllFeatures(session).Any(feature => feature.FeatureName == FeatureName))
                {
                    _log.Error($"Feature {FeatureName} is not available on this system");
                    return false;
                }
                if (_dism.IsFeatureInstalled(session, FeatureName))
                {
                    _log.Info($"Feature {FeatureName} is already enabled");
                    return true;
                }
                foreach (var parent in _dism.GetFeatureParentByName(session, FeatureName))
                {
                    _log.Info($"Parent feature {parent.FeatureName} is {parent.State}");
                }
                if (!_systemRestore.CreateRestorePoint($"Enable {FeatureName}"))
                {
                    _log.Warn($"Could not create a restore point");
                }
                _dism.EnableFeatureByPackageName(session, FeatureName, null, true);
                _restartNeeded = true;
                _log.Info($"Enabled feature {FeatureName}; a restart is needed");
                return true;
            }
        }

        /// <summary>
        /// Makes the hypervisor start at boot.
        /// </summary>
        public bool FixHypervisorLaunchType()
        {
            return ProcessUtils.Run("bcdedit.exe", "/set hypervisorlaunchtype auto") == 0;
        }

        /// <summary>
        /// Offers a restart when this run enabled the feature. True when a restart was started.
        /// </summary>
        public bool TryReboot()
        {
            if (!_restartNeeded)
            {
                return false;
            }
            return UserAcceptsRestart() && ProcessUtils.Run("shutdown.exe", "/r /t 0") == 0;
        }

        /// <summary>
        /// Kept apart from TryReboot so that the WPF types load only when the question is asked.
        /// </summary>
        private bool UserAcceptsRestart()
        {
            return _popupService.Show(
                "The Windows Hypervisor Platform was enabled and needs a restart. Restart now?",
                "Restart required", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }
    }
}
